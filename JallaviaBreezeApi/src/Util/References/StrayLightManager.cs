using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.References;

/// <summary>
/// The light that reaches the sensor outside its own band and pixel, measured once (bands of the
/// processed frames x pixels) at an integration time. It is taken off every frame before the dark
/// reference, and off the white reference, scaled to the integration time in use.
/// </summary>
public class StrayLightManager
{
    private readonly FloatMatrix _strayLight;
    private readonly IntegrationTime _measuredAt;
    private FloatMatrix? _scaled;
    private RtFrame? _frame;

    public StrayLightManager(FloatMatrix strayLight, IntegrationTime measuredAt)
    {
        _strayLight = strayLight;
        _measuredAt = measuredAt;
    }

    public void UpdateStrayLightMatrix(IntegrationTime? integrationTime, LineWidth columns, BandCount rows, MaxSignal maxSignal, int blocks)
    {
        if (rows.Value != _strayLight.Rows || columns.Value != _strayLight.Columns)
        {
            throw new CodedException(CodedMessage.ParameterError,
                $"The stray light ({_strayLight.Rows} bands, {_strayLight.Columns} pixels) does not fit the frames ({rows.Value} bands, {columns.Value} pixels)");
        }

        float factor = integrationTime is { Value: > 0 } && _measuredAt.Value > 0 ? integrationTime.Value / _measuredAt.Value : 1;
        _scaled = new FloatMatrix(_strayLight.Rows, _strayLight.Columns);
        for (int i = 0; i < _scaled.Length; i++)
        {
            _scaled[i] = Math.Min(_strayLight[i] * factor, maxSignal.Value);
        }

        _frame = new RtFrame(_scaled, blocks);
    }

    public void Apply(FloatMatrix matrix, int block)
    {
        if (_frame != null)
        {
            matrix.Matrix.Subtract(_frame.GetMatrix(block).Matrix, matrix.Matrix);
        }
    }

    /// <summary>
    /// The white reference holds all bands; row r of the stray light is band incIdxArray[r] (all
    /// bands in order when null).
    /// </summary>
    public void ApplyWhite(AverageFloatMatrix white, int[]? incIdxArray)
    {
        if (_scaled == null)
        {
            return;
        }

        for (int row = 0; row < _scaled.Rows; row++)
        {
            int band = incIdxArray?[row] ?? row;
            for (int column = 0; column < _scaled.Columns; column++)
            {
                white[band, column] -= _scaled[row, column];
            }
        }
    }
}

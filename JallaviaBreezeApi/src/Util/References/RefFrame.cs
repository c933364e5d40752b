/*
 * Turns stored dark and white references into the calibration frames used to correct measured
 * data: a dark level, the reciprocal of the white-minus-dark range, and an optional dark taken
 * after the measurement. CreateRefFrameFromReferences is the entry point. It takes one camera's
 * references and may swap in dark data from the binary header. It scales each white by integration
 * time and target whiteness through CreateMaxRef, and merges several cameras side by side or
 * stacked by rows before finishing in CreateRefFrame. For radiance it instead builds per-row
 * sensor coefficients from the header and returns early. Merged averages are written back into the
 * RtReference arrays as a side effect.
 */
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.References;

public sealed class RefFrame
{
    /// <summary>
    /// Dark level subtracted from measured values; it may be a merged dark or one built from the
    /// header.
    /// </summary>
    public readonly RtFrame MinRefFrame;
    /// <summary>
    /// Per-element reciprocal of the white-minus-dark range, with 0 where the range is not
    /// positive; on the radiance path it holds 1/(white × sensor constant) instead.
    /// </summary>
    public readonly RtFrame OneDivAbsRefFrame;
    /// <summary>
    /// Dark from the header's last background, set only when that differs from the first
    /// background; otherwise null.
    /// </summary>
    public readonly RtFrame MinAfterRefFrame;
    /// <summary>
    /// Taken from the white reference; stays 0 when there is no white or on the radiance path.
    /// </summary>
    public readonly float WhiteTemperature;
    public RtFrame TempAdjustmentMatrix;

    /// <summary>
    /// Stores the frames as given; minAfterRefFrame and temperature default to null and 0 for
    /// callers that have only dark and range frames.
    /// </summary>
    public RefFrame(RtFrame minRefFrame, RtFrame oneDivAbsRefFrame, RtFrame? minAfterRefFrame = null, float temperature = 0)
    {
        MinRefFrame = minRefFrame;
        OneDivAbsRefFrame = oneDivAbsRefFrame;
        MinAfterRefFrame = minAfterRefFrame;
        WhiteTemperature = temperature;
    }

    /// <param name="references">Contains raw references matrices</param>
    public static RefFrame CreateRefFrameFromReferences(RtReference references, int blocks, int[] incIdxArray, bool useDarkRefAfter = false, RtWorkflow.ReferenceConvertTo convertTo = RtWorkflow.ReferenceConvertTo.None, int cameraId = 0, StrayLightManager strayLight = null, IntegrationTime.IntegrationTimes integrationTimes = null)
    {
        // cameraId picks the primary camera; other cameras' references are read only in merged
        // multi-camera modes.
        SpectralReference.DarkReference darkMatrices = references.DarkReference[cameraId];
        SpectralReference.WhiteReference whiteMatrices = references.WhiteReference[cameraId];

        FloatMatrix avgDarkMatrix = darkMatrices != null ? darkMatrices.GetAverageMatrix() : null;

        // With a white but no dark reference, a new matrix sized from the white header's band
        // count and line width takes the dark's place, so later subtraction and size checks still
        // have a matrix.
        if (avgDarkMatrix == null && whiteMatrices != null)
        {
            RawHeader header = whiteMatrices.ReadHeader();
            avgDarkMatrix = new FloatMatrix(header.BandCount.Value, header.LineWidth.Value);
        }
        
        FloatMatrix minMatrix = avgDarkMatrix;
        FloatMatrix maxMatrix = null;
        AverageFloatMatrix minRef = null;
        FloatMatrix minAfterMatrix = null;
        
        // Entry 0 holds the primary camera's dark; merged modes append the other cameras' darks,
        // and the white loop below pairs WhiteReference[i] with entry i.
        List<FloatMatrix> minRefMatrixList = new()
        {
            avgDarkMatrix
        };
        List<FloatMatrix> maxRefMatrixList = new();

        if (MultiCamera.MultiCamera.IsMerged(references.MultiCameraMode))
        {
            for (int i = 1; i < references.DarkReference.Length; i++)
            {
                if (references.DarkReference[i] != null)
                {
                    minRefMatrixList.Add(references.DarkReference[i].GetAverageMatrix());
                }
            }
        }

        // Header data replaces the dark when an after-measurement dark is wanted or radiance is
        // requested; only the binary header of camera 0 is consulted.
        if (useDarkRefAfter || convertTo.Equals(RtWorkflow.ReferenceConvertTo.Radiance))
        {
            ZalneTiaHeader hysHeader = references.BinaryHeader[0];
            if (hysHeader != null)
            {
                if (ZalneTiaHelper.HasData(hysHeader.background))
                {
                    // Bad pixels are interpolated in header darks, and all three dark holders are
                    // updated so the merge steps below use the header version.
                    avgDarkMatrix = CreateHeaderMatrix(hysHeader.background, hysHeader, true);
                    minMatrix = avgDarkMatrix;
                    minRefMatrixList[0] = avgDarkMatrix;
                    if (hysHeader.backgroundLast != null && ZalneTiaHelper.BackgroundDifferent(hysHeader))
                    {
                        minAfterMatrix = CreateHeaderMatrix(hysHeader.backgroundLast, hysHeader, true);
                    }
                }

                if (convertTo.Equals(RtWorkflow.ReferenceConvertTo.Radiance))
                {
                    double[] qETable = hysHeader.QE;
                    double[] spectralCalib = hysHeader.spectralCalib;
                    double[] spectralDelta = hysHeader.CalcSpectralDelta();
                    double conversionFactor = hysHeader.GetScalingComp();
                    FloatMatrix avgWhiteMatrix = CreateHeaderMatrix(hysHeader.RE, hysHeader, false);
                    FloatMatrix newMatrix = new(avgWhiteMatrix.Rows, avgWhiteMatrix.Columns);
                    for (int i = 0, idx = 0; i < avgWhiteMatrix.Rows; i++)
                    {
                        // One constant per spectral row: QE × spectral delta × spectralCalib,
                        // further multiplied by the header's scaling compensation unless that is
                        // 0.
                        double sensorConst = qETable[i] * spectralDelta[i] * spectralCalib[i];

                        if (conversionFactor != 0)
                        {
                            sensorConst *= conversionFactor;
                        }

                        for (int wl = 0; wl < avgWhiteMatrix.Columns; wl++, idx++)
                        {
                            // Example: a white value of 2000 with sensorConst 0.5 gives 1/1000 =
                            // 0.001.
                            newMatrix[i, wl] = (float)(1 / (avgWhiteMatrix[i, wl] * sensorConst));
                        }
                    }
                    // The radiance result skips white scaling, multi-camera merging, temperature
                    // and the write-back into the reference arrays; here CreateFrame uses
                    // incIdxArray to pick the rows kept.
                    return new RefFrame(CreateFrame(avgDarkMatrix, blocks, incIdxArray), CreateFrame(newMatrix, blocks, incIdxArray), CreateFrame(minAfterMatrix, blocks, incIdxArray));
                }
            }
            else if (convertTo.Equals(RtWorkflow.ReferenceConvertTo.Radiance))
            {
                // Radiance needs the binary header's calibration tables, so without a header the
                // request fails.
                throw new Exception("Radiance not support for this data");
            }
        }

        float temperature = 0;

        // CreateMaxRef corrects each white against its own camera's dark for stray light, target
        // whiteness and integration time.
        if (whiteMatrices != null && !convertTo.Equals(RtWorkflow.ReferenceConvertTo.Radiance))
        {
            maxMatrix = minRef = CreateMaxRef(whiteMatrices, avgDarkMatrix, strayLight, integrationTimes[0], incIdxArray);
            maxRefMatrixList.Add(minRef);

            if (MultiCamera.MultiCamera.IsMerged(references.MultiCameraMode))
            {
                for (int i = 1; i < references.WhiteReference.Length; i++)
                {
                    if (references.WhiteReference[i] != null)
                    {
                        maxRefMatrixList.Add(CreateMaxRef(references.WhiteReference[i], minRefMatrixList[i], strayLight, integrationTimes[i], incIdxArray));
                    }
                }
            }

            temperature = whiteMatrices.Temperature();
        }

        // Parallel puts the cameras' matrices side by side as column blocks; ScaleDown and ScaleUp
        // stack them by rows, resampled to the narrowest or widest width. Any other mode keeps the
        // primary camera's matrices.
        if (references.MultiCameraMode == MultiCamera.MultiCamera.MultiCameraMode.Parallel)
        {
            minMatrix = CreateParallelMatrix(minRefMatrixList);
            if (whiteMatrices != null)
            {
                maxMatrix = CreateParallelMatrix(maxRefMatrixList);
            }
        }
        else if (references.MultiCameraMode == MultiCamera.MultiCamera.MultiCameraMode.ScaleDown || references.MultiCameraMode == MultiCamera.MultiCamera.MultiCameraMode.ScaleUp)
        {
            // Example: two cameras with 100 and 120 rows and widths 640 and 1024 give 220 rows,
            // with 640 columns for ScaleDown or 1024 for ScaleUp.
            int numberOfWaveLengths = minRefMatrixList.Sum(m => m.Rows);
            int numberOfColumns = references.MultiCameraMode == MultiCamera.MultiCamera .MultiCameraMode.ScaleDown ? minRefMatrixList.Min(m => m.Columns) : minRefMatrixList.Max(m => m.Columns);
            minMatrix = ScaleIntoAverage(minRefMatrixList, numberOfWaveLengths, numberOfColumns);
            if (whiteMatrices != null)
            {
                maxMatrix = ScaleIntoAverage(maxRefMatrixList, numberOfWaveLengths, numberOfColumns);
            }
        }

        // The merged dark is stored as this camera's average dark frame and is also used for the
        // returned frames.
        minRef = AverageFloatMatrix.CreateCheckArray(new[] { minMatrix }, incIdxArray, "min merged");
        references.AverageDarkReference[cameraId] = FloatFrame.From(minRef);

        // Without a white reference only a dark frame is returned, and the range frame is null.
        if (whiteMatrices == null)
        {
            return new RefFrame(new RtFrame(minRef, blocks), null);
        }
        
        AverageFloatMatrix maxRef = AverageFloatMatrix.CreateCheckArray(new[] { maxMatrix }, incIdxArray, "max merged");
        references.AverageWhiteReference[cameraId] = FloatFrame.From(maxRef);

        return CreateRefFrame(minRef, maxRef, minAfterMatrix, blocks, temperature);
    }

    /// <summary>
    /// Builds a 1×n block array, so every matrix must have the same row count; the result width is
    /// the sum of their widths.
    /// </summary>
    private static FloatMatrix CreateParallelMatrix(List<FloatMatrix> refMatrices)
    {
        Matrix<float>[,] refMatrixArray = new Matrix<float>[1, refMatrices.Count];
        for (int i = 0; i < refMatrices.Count; i++)
        {
            refMatrixArray[0, i] = refMatrices[i].Matrix;
        }
        return new FloatMatrix(CreateMatrix.DenseOfMatrixArray(refMatrixArray));
    }
    
    /// <summary>
    /// Stacks the matrices top to bottom, each resampled to numberOfColumns; wlCount is the row
    /// where the next matrix starts.
    /// </summary>
    private static FloatMatrix ScaleIntoAverage(List<FloatMatrix> refMatrices, int numberOfWaveLengths, int numberOfColumns)
    {
        FloatMatrix avgMatrix = new(numberOfWaveLengths, numberOfColumns);
        int wlCount = 0;  // this variable gets number of WaveLengths added each iteration
        for (int i = 0; i < refMatrices.Count; i++)
        {
            FloatMatrix refMatrix = refMatrices[i];
            ScaleIntoAverageMatrix(avgMatrix, refMatrix, wlCount);
            wlCount += refMatrices[i].Rows;
        }

        return avgMatrix;
    }
    
    /// <summary>
    ///     This function is used to scale matrices into average matrix
    /// </summary>
    /// <param name="dest">destination matrix</param>
    /// <param name="source">source matrix</param>
    /// <param name="wlOffset">only scale into avg with wlOffset wl added</param>
    private static void ScaleIntoAverageMatrix(FloatMatrix dest, FloatMatrix source, int wlOffset = 0)
    {
        // Nearest-column resampling: destination column k takes about source column (int)(k ×
        // widthMul). Example: 1024 source columns into 512 give a step of 2 and pick columns 0, 2,
        // 4…; 512 into 1024 give a step of 0.5 and repeat each column twice.
        float widthMul = (float)source.Columns / dest.Columns;
        for (int i = 0; i < source.Rows; i++)
        {
            int count = 0;
            for (float index = 0; index < source.Columns; index += widthMul)
            {
                // Stops once every destination column in this row has a value.
                if (count >= dest.Columns)
                {
                    break;
                }
                dest[wlOffset + i, count++] = source[i, (int)index];
            }
        }
    }

    /// <summary>
    ///     Method to adjust reference for light source white spectrum
    ///     using the integration time to adjust the intensity of the white spectrum to how it appears
    ///     as if the
    ///     lamp was run the same as it was when the measurement was made
    /// </summary>
    /// <param name="whiteReference">That references the White Reference Spectra</param>
    /// <param name="minRefMatrix">The min ref. White spectrum to be adjusted</param>
    /// <param name="strayLight"></param>
    /// <param name="integrationTime">Integration time when measurement was made</param>
    /// <param name="incIdxArray"></param>
    /// <returns>White spectrum matrix adjusted to measurement integration time</returns>
    /// <exception cref="Exception">throws exception when there is a mismatch of measured pixels in relation to reference</exception>
    private static AverageFloatMatrix CreateMaxRef(SpectralReference.WhiteReference whiteReference, FloatMatrix minRefMatrix, StrayLightManager strayLight, IntegrationTime integrationTime, int[] incIdxArray)
    {
        // The average matrix returned here is changed in the loop below and returned as the
        // adjusted white.
        AverageFloatMatrix maxRef = whiteReference.GetAverageMatrix();

        if (minRefMatrix.Rows != maxRef.Rows || minRefMatrix.Columns != maxRef.Columns)
        {
            throw new Exception($"Dark reference ({minRefMatrix.Columns}p x {minRefMatrix.Rows}w) " +
                                $"has not the same dimensions as White reference ({maxRef.Columns}p x {maxRef.Rows}w)");
        }
        
        // Stray-light correction, when a manager is given, runs before the dark is subtracted
        // below.
        strayLight?.ApplyWhite(maxRef, incIdxArray);

        IntegrationTime refIt = whiteReference.IntegrationTime();
        float adjustFactor = 1.0f;
        // The ratio is applied only when both times are known and positive; otherwise 1 leaves the
        // white unscaled. Example: a measurement time of 20 and a reference time of 10 double the
        // white signal.
        if (integrationTime != null && integrationTime.Value > 0 && refIt != null && refIt.Value > 0)
        {
            adjustFactor = integrationTime.Value / refIt.Value;
        }

        float[] referenceTargetValues = whiteReference.ReferenceTarget?.Values;

        // Rows advance fastest inside each column, so the single running index matches row i only
        // when elements are stored column by column; i also indexes the per-row target values.
        for (int index = 0, j = 0; j < maxRef.Columns; j++)
        {
            for (int i = 0; i < maxRef.Rows; ++i) 
            {
                float value = maxRef[index] - minRefMatrix[index];
                
                // Only a positive net signal is scaled, and a zero or negative one is written back
                // unchanged. Example: white 300, dark 100, target 0.5 and factor 2 give (200 /
                // 0.5) × 2 = 800, stored as 900.
                if (value > 0)
                {
                    if (referenceTargetValues != null)
                    {
                        // Adjust dividing by whiteness of the white reference target
                        value /= referenceTargetValues[i];
                    }
                    
                    // Adjust for the current integration time value and what referenced lamp was measured with
                    value *= adjustFactor;
                }
                
                // Adding the dark back keeps the result a raw white level, so CreateRefFrame can
                // subtract the same dark again.
                maxRef[index] = value + minRefMatrix[index];
                index++;
            }
        }

        return maxRef;
    }

    /// <summary>
    ///     This methods builds a frameReference with the dark and white references. And also a reference for values converted
    ///     to radiance (Coefficient matrix)
    /// </summary>
    /// <param name="minRefMatrix"></param>
    /// <param name="maxRefMatrix"></param>
    /// <param name="minAfterReftMatrix"></param>
    /// <param name="blocks"></param>
    /// <param name="temperature"></param>
    /// <returns>RefFrame</returns>
    /// <exception cref="Exception"></exception>
    public static RefFrame CreateRefFrame(FloatMatrix minRefMatrix, FloatMatrix maxRefMatrix,
        FloatMatrix minAfterReftMatrix, int blocks, float temperature = 0)
    {
        // Same size check as in CreateMaxRef, needed here because public callers may pass matrices
        // directly.
        if (minRefMatrix.Rows != maxRefMatrix.Rows || minRefMatrix.Columns != maxRefMatrix.Columns)
        {
            throw new Exception($"Dark reference ({minRefMatrix.Columns}p x {minRefMatrix.Rows}w) " +
                                $"has not the same dimensions as White reference ({maxRefMatrix.Columns}p x {maxRefMatrix.Rows}w)");
        }

        FloatMatrix rangeMatrix = new(maxRefMatrix.Rows, maxRefMatrix.Columns);
        // rangeMatrix receives white minus dark; both inputs are left as they are.
        maxRefMatrix.Subi(minRefMatrix, rangeMatrix);

        // Calculate (1.0f / x) for every spectral value after subtraction
        for (int i = 0; i < rangeMatrix.Length; i++)
        {
            float value = rangeMatrix[i];
            // Non-positive ranges map to 0 instead of an infinite or negative reciprocal. Example:
            // white 900 and dark 100 give 1/800 = 0.00125.
            if (value > 0)
            {
                rangeMatrix.Put(i, 1.0f / value);
            }
            else
            {
                rangeMatrix.Put(i, 0f);
            }
            
        }

        // blocks is passed to every RtFrame; the after-dark frame is built only when a matrix is
        // supplied.
        return new RefFrame(new RtFrame(minRefMatrix, blocks), new RtFrame(rangeMatrix, blocks),
            minAfterReftMatrix != null ? new RtFrame(minAfterReftMatrix, blocks) : null, temperature);
    }

    public static FloatFrame CreateHeaderFrame(double[] array, ZalneTiaHeader header, bool applyBadPixels = false)
    {
        return FloatFrame.From(CreateHeaderMatrix(array, header, applyBadPixels));
    }

    /// <summary>
    /// Rows are spectral bands and columns are spatial pixels, read from the flat array row by row:
    /// element [i, j] comes from i × spatialSize + j. Example: with spatialSize 640, [2, 5] reads
    /// index 1285.
    /// </summary>
    public static FloatMatrix CreateHeaderMatrix(double[] array, ZalneTiaHeader header, bool applyBadPixels)
    {
        FloatMatrix floats = new((int)header.spectralSize, (int)header.spatialSize);
        for (uint i = 0; i < header.spectralSize; i++)
        {
            for (uint j = 0; j < header.spatialSize; j++)
            {
                floats[(int)i, (int)j] = (float)array[i * header.spatialSize + j];
            }
        }

        if (applyBadPixels)
        {
            // In this class, callers ask for repair on header backgrounds but not on the RE white.
            ApplyBadPixels(header.BadPixelMap, floats);
        }

        return floats;
    }

    /// <summary>
    ///     Replaces each bad pixel with a distance weighted interpolation of the pixels above and below it
    /// </summary>
    public static void ApplyBadPixels(List<ZalneTiaHelper.BadPixel> badPixels, FloatMatrix matrix)
    {
        foreach (ZalneTiaHelper.BadPixel badPixel in badPixels)
        {
            // Y is the row and X the column. Each neighbour is weighted by the other one's
            // distance, so the nearer one counts more. Example: Y 5, YUp 4 and YDown 7 give (v4 ×
            // 2 + v7 × 1) / 3.
            int distanceUp = Math.Abs(badPixel.YUp - badPixel.Y);
            int distanceDown = Math.Abs(badPixel.YDown - badPixel.Y);
            float interpolated = (matrix[badPixel.YUp, badPixel.X] * distanceDown + matrix[badPixel.YDown, badPixel.X] * distanceUp) / (distanceUp + distanceDown);
            matrix[badPixel.Y, badPixel.X] = interpolated;
        }
    }

    private static RtFrame CreateFrame(FloatMatrix matrix, int blocks, int[] incIdxArray)
    {
        // A null matrix stays null, so an absent after-dark stays absent.
        if (matrix == null)
        {
            return null;
        }
        
        // incIdxArray lists the source rows to keep, in the order given. Example: {3, 7} yields a
        // two-row matrix of rows 3 and 7.
        if (incIdxArray != null)
        {
            FloatMatrix incidenceMatrix = new(incIdxArray.Length, matrix.Columns);
            for (int i = 0; i < incIdxArray.Length; i++)
            {
                for (int j = 0; j < matrix.Columns; j++)
                {
                    incidenceMatrix[i, j] = matrix[incIdxArray[i], j];
                }
            }
            return new RtFrame(incidenceMatrix, blocks);
        }
        return new RtFrame(matrix, blocks);
    }
}

/*
 * Holds one measurement's references for each camera: white and dark references, binary headers,
 * and the averaged dark and white frames that RefFrame.CreateRefFrameFromReferences writes back.
 * Each kind lives in an array indexed by camera id. The measurement constructor fills slot 0 and
 * records the integration time and frame count. ValidateReferences and the two Clear overloads use
 * UsingWhite and UsingDark to decide which kinds a reference type needs.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Breeze.Api.Util.Measure;

namespace Jallavia.Breeze.Api.Util.References;

public class RtReference
{
    /// <summary>
    /// Built from a single integration time in the measurement constructor; the other constructors
    /// leave it null.
    /// </summary>
    public IntegrationTime.IntegrationTimes MeasurementIntegrationTime;
    public FrameCount MeasurementFrameCount;
    public RefFrame RefFrame;
    public MultiCamera.MultiCamera.MultiCameraMode MultiCameraMode { get; set; }

    public SpectralReference.WhiteReference[] WhiteReference = new SpectralReference.WhiteReference[MaxSize];

    public SpectralReference.DarkReference[] DarkReference = new SpectralReference.DarkReference[MaxSize];

    public ZalneTiaHeader[] BinaryHeader = new ZalneTiaHeader[MaxSize];

    public FloatFrame[] AverageDarkReference = new FloatFrame[MaxSize];

    public FloatFrame[] AverageWhiteReference = new FloatFrame[MaxSize];

    /// <summary>
    /// Arrays are sized from this value when an instance is created, so changing it affects only
    /// later instances; camera ids 0 to MaxSize − 1 are valid.
    /// </summary>
    public static int MaxSize = 10;

    /// <summary>
    /// Places both references in camera slot 0.
    /// </summary>
    public RtReference(SpectralReference.WhiteReference whiteReference, SpectralReference.DarkReference darkReference)
    {
        WhiteReference[0] = whiteReference;
        DarkReference[0] = darkReference;
    }

    public RtReference()
    {
    }

    public RtReference(Measurement measurement) : this(measurement.WhiteReference, measurement.DarkReference)
    {
        IntegrationTime it = measurement.MetaDataProperties.IntegrationTime();
        // A missing or zero metadata time falls back to the raw file header's description data; if
        // that data is absent, the metadata value, possibly null, is kept.
        if (it == null || it.Value == 0)
        {
            RawHeader.DescriptionData descriptionData = measurement.RawFile.ReadHeader().GetDescriptionData();
            if (descriptionData != null)
            {
                it = descriptionData.IntegrationTime;
            }
        }

        MeasurementIntegrationTime = new IntegrationTime.IntegrationTimes(it);
        MeasurementFrameCount = measurement.RawFile.ReadHeader().FrameCount;

        BinaryHeader[0] = measurement.ZalneTiaHeader;
    }

    /// <summary>
    /// A null cameraId reads camera 0.
    /// </summary>
    public SpectralReference.WhiteReference GetWhiteReference(int? cameraId = 0)
    {
        return WhiteReference[cameraId.GetValueOrDefault()];
    }

    public SpectralReference.DarkReference GetDarkReference(int? cameraId = 0)
    {
        return DarkReference[cameraId.GetValueOrDefault()];
    }

    /// <summary>
    ///     This method is used to validate if needed white or black reference is missing
    ///     A CodedException is thrown when one or both references are missing
    /// </summary>
    /// <param name="cameraId">To find reference from correct camera</param>
    /// <param name="referenceType">This parameter decides what reference that should be validated</param>
    /// <exception cref="CodedException">The message of the exception is if black, white or both references is missing</exception>
    public void ValidateReferences(int? cameraId, RtFramePredictor.ReferenceTypeEnum referenceType)
    {
        if (referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.None))
        {
            return;
        }

        bool whiteRef = GetWhiteReference(cameraId) != null;
        bool blackRef = GetDarkReference(cameraId) != null;

        // Checking that if we don't have any references we can't calibrate
        if (!blackRef && !whiteRef)
        {
            throw new CodedException(CodedMessage.MissingReferences, LogType.Error);
        }

        // Example: OnlyDark with only a white reference passes this check and then fails with
        // MissingDarkReference.
        if (UsingWhite(referenceType) && !whiteRef)
        {
            throw new CodedException(CodedMessage.MissingWhiteReference, LogType.Error);
        }

        if (UsingDark(referenceType) && !blackRef)
        {
            throw new CodedException(CodedMessage.MissingDarkReference, LogType.Error);
        }
    }

    public static bool UsingWhite(RtFramePredictor.ReferenceTypeEnum referenceType)
    {
        return referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.Both) ||
               referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.OnlyWhite);
    }

    public static bool UsingDark(RtFramePredictor.ReferenceTypeEnum referenceType)
    {
        return referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.Both) ||
               referenceType.Equals(RtFramePredictor.ReferenceTypeEnum.OnlyDark);
    }

    /// <summary>
    /// The averaged dark and white frames of that camera stay in place.
    /// </summary>
    public void Clear(int cameraId)
    {
        WhiteReference[cameraId] = null;
        DarkReference[cameraId] = null;
        BinaryHeader[cameraId] = null;
    }

    /// <summary>
    /// Clears the kinds the type does not use, across all cameras: OnlyDark drops every white
    /// reference, None drops both kinds and Both keeps everything.
    /// </summary>
    public void Clear(RtFramePredictor.ReferenceTypeEnum referenceType)
    {
        if (!UsingWhite(referenceType))
        {
            Array.Clear(WhiteReference);
        }

        if (!UsingDark(referenceType))
        {
            Array.Clear(DarkReference);
        }
    }
}

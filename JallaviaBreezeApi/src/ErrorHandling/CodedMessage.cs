/*
 * Defines the fixed catalogue of coded messages as static instances, grouped by code range: 1000s
 * for general errors, 2000s for workflow and reference problems, 3000s for camera errors, 5000s
 * for progress and 6000s for runtime events. Each instance's Name is its field name, which the
 * compiler supplies through CallerMemberName. Instances are immutable. The public constructor and
 * AddCameraId derive new instances that keep the name and code while changing the text or the
 * camera. Message and ToString combine these parts.
 */
using System.Runtime.CompilerServices;

namespace Jallavia.Breeze.Api.ErrorHandling
{
    /// <summary>
    /// A message with the name and code that the runtime sends on the event and command channels.
    /// Clients match on these names and codes, so each static instance keeps its own; codes 5000
    /// to 5999 are progress events.
    /// </summary>
    public class CodedMessage
    {
        public static readonly CodedMessage GeneralError = new(1000, "General error");
        public static readonly CodedMessage UnknownError = new(1001, "Unknown error");
        public static readonly CodedMessage GeneralCommandError = new(1002, "Command failed");
        public static readonly CodedMessage ParameterError = new(1003, "Invalid parameter");
        public static readonly CodedMessage PropertiesError = new(1004, "Invalid property");
        public static readonly CodedMessage InvalidLicense = new(1005, "Invalid license");
        public static readonly CodedMessage NotEnoughSamplesForTraining = new(1006, "Not enough samples for training");
        public static readonly CodedMessage TooFewFeatureMatches = new(1007, "Too few feature matches to realign the images");
        public static readonly CodedMessage ValueExceedsThresholdError = new(1008, "Value exceeds threshold");
        public static readonly CodedMessage SendQueueOverflow = new(1009, "Send queue overflow, data to clients was dropped");

        public static readonly CodedMessage WorkflowNotLoaded = new(2000, "No workflow is loaded");
        public static readonly CodedMessage MissingReferences = new(2001, "Dark and white references are missing");
        public static readonly CodedMessage MissingWhiteReference = new(2002, "White reference is missing");
        public static readonly CodedMessage MissingDarkReference = new(2003, "Dark reference is missing");
        public static readonly CodedMessage DarkReferenceOutdated = new(2004, "Dark reference is outdated");
        public static readonly CodedMessage WhiteReferenceOutdated = new(2005, "White reference is outdated");

        public static readonly CodedMessage CameraErrorCode = new(3000, "Camera error");
        public static readonly CodedMessage InitializeParameterErrorCode = new(3001, "Invalid camera initialization parameter");
        public static readonly CodedMessage CameraNotStable = new(3002, "Camera is not stable");
        public static readonly CodedMessage FrameQueueOverflow = new(3003, "Frame queue overflow, frames were dropped");
        public static readonly CodedMessage StartCameraProcessError = new(3004, "Camera process cannot be started");
        public static readonly CodedMessage IDSError = new(3005, "IDS camera error");
        public static readonly CodedMessage ZalneTiaError = new(3006, "ZalneTia error");
        public static readonly CodedMessage ZalneTiaTelopsError = new(3007, "ZalneTia Telops error");

        /// <summary>
        /// Progress codes have no text, so Message is null and ToString gives just the name and
        /// code, for example "ProgressIncStep (5001)".
        /// </summary>
        public static readonly CodedMessage ProgressSetMaximumAndReset = new(5000);
        public static readonly CodedMessage ProgressIncStep = new(5001);
        public static readonly CodedMessage ProgressInfoText = new(5002);
        public static readonly CodedMessage ProgressIncStepGroup = new(5003);
        public static readonly CodedMessage ProgressSetMaximumAndResetGroup = new(5004);
        public static readonly CodedMessage ProgressComplete = new(5005);
        public static readonly CodedMessage ProgressIndeterminate = new(5006);

        // 6001 is the plain InitializationEvent code that cameras send without a coded message.
        public static readonly CodedMessage BreezeRuntimeStarted = new(6000, "Breeze Runtime started");
        /// <summary>
        /// Runtime events; PredictionObject, Measurement, Ping and MotorRuntimeEvent carry no text
        /// of their own.
        /// </summary>
        public static readonly CodedMessage WorkflowLoaded = new(6002, "Workflow loaded");
        public static readonly CodedMessage WorkflowListChanged = new(6003, "Workflow list changed");
        public static readonly CodedMessage PredictionObject = new(6004);
        public static readonly CodedMessage Measurement = new(6005);
        public static readonly CodedMessage Ping = new(6006);
        public static readonly CodedMessage MotorRuntimeEvent = new(6007);

        /// <summary>
        /// Text and camera id are kept apart, so Message adds the camera prefix when read and a
        /// replaced text keeps its camera.
        /// </summary>
        private readonly string? _message;
        private readonly int? _cameraId;

        /// <summary>
        /// The compiler fills name with the calling member's name, which in a static field
        /// initializer is the field's name, so GeneralError is named "GeneralError". Because this
        /// constructor is private, new codes can only be added inside this class.
        /// </summary>
        private CodedMessage(int code, string? message = null, [CallerMemberName] string name = "") : this(code, name, message, null)
        {
        }

        private CodedMessage(int code, string name, string? message, int? cameraId)
        {
            Code = code;
            Name = name;
            _message = message;
            _cameraId = cameraId;
        }

        /// <summary>
        /// Same name and code (and camera) as the given message, with another text.
        /// </summary>
        public CodedMessage(CodedMessage codedMessage, string message)
            : this(codedMessage.Code, codedMessage.Name, message, codedMessage._cameraId)
        {
        }

        /// <summary>
        /// Code and Name never change after construction, so derived messages match their source on
        /// both.
        /// </summary>
        public int Code { get; }
        public string Name { get; }
        /// <summary>
        /// With a camera id of 2 and the text "Camera error" this gives "Camera 2: Camera error";
        /// with no camera it is the stored text, which may be null.
        /// </summary>
        public string Message => _cameraId is { } id ? $"Camera {id}: {_message}" : _message;

        /// <summary>
        /// The camera id stays with the message when its text is replaced.
        /// </summary>
        public CodedMessage AddCameraId(int cameraId) => new(Code, Name, _message, cameraId);

        /// <summary>
        /// For example "GeneralError (1000): General error", or "ProgressComplete (5005)" when
        /// Message is null or empty.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Message) ? $"{Name} ({Code})" : $"{Name} ({Code}): {Message}";
    }
}

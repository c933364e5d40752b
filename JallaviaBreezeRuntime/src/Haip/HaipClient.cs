using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Jallavia.Breeze.Runtime.Haip;

public partial class HaipClient
{
    /// <summary>
    /// Values match the pixel format id the camera returns for f_PIXEL_FORMAT; GetDataSize casts
    /// the raw reply to this enum, so unknown ids fall through to its two-bytes-per-pixel default.
    /// </summary>
    public enum PixelFormat
    {
        Mono10 = 0,
        Mono8 = 1,
        Mono1045 = 2,
        Mono1023 = 3,
        ClassesColour = 4,
    }

    /// <summary>
    /// Ids are sent as one byte on the wire, so the high byte packed by PackToSpan is always zero;
    /// several names share a value because set/get selectors and feature ids live in different
    /// message fields.
    /// </summary>
    public enum Command : byte
    {
        /// <summary>
        /// m_SET and m_GET go in the get/set byte of a message, not the command byte, so
        /// overlapping with f_GAIN = 1 is harmless there.
        /// </summary>
        m_SET = 0,
        m_GET = 1,

        // <param name="p1">Current Gain</param>
        f_GAIN = 1,

        // <param name="p1">Current Exposure</param>
        // <param name="p2">Current Exposure unit</param>
        f_EXPOSURE = 2,

        // <param name="p1">Current Temperature in Celsius</param>
        f_TEMPERATURE = 5,

        // Receive config
        f_RECV_CONFIG = 6,

        // <summary>
        // Start sending streaming images on TCP. Parameter sets the mode:
        // 0 - stop sending images on TCP
        // 1 - send only one image if in trigger mode
        // 2 - start streaming images always through the TCP connection
        // </summary>    
        f_STARTSTREAMING = 7,

        // <param name="p1">Current Framerate if read</param>
        // <param name="p2">Max Framerate if read</param>
        f_FRAMERATE = 9,

        // <param name="p1">Current Mode</param>
        // <param name="p2">Max Mode</param>
        f_MODE = 10,

        // <param name="p1">-</param>
        f_SERIALNR = 11,

        f_FEATURE_SUPPORTED = 13,
        f_CAM_GET_ROI_LIMITS = 14,
        f_CAM_SET_ROI = 15,
        f_SET_CALIBRATED_ROI_START = 16,
        f_SET_CALIBRATED_ROI_END = 17,

        // <param name="p1">Current Resolution x if read</param>
        // <param name="p2">Current Resolution y if read</param>
        f_GET_CURRENT_RESOLUTION = 18,

        // <param name="p1">Current Fps</param>
        f_GET_CURRENT_MAXFPS = 19,

        // <param name="p1">Current Pixel format (Mono10 = 0, Mono8 = 1, Mono10_pack = 2, Mono12_pack = 3)</param>
        f_PIXEL_FORMAT = 20,

        f_AUTO_SELECT_MANUAL_ROI = 21,

        // <param name="p1">
        // Sets user data transfer mode 0 - normal
        // 1 - output mode 1 -only processed images,
        // 2 - processed images, sum of spectral planes and all/16 spectral planes,
        // 3 - output mode 3 - only sum of spectral planes
        // </param>
        f_TRANSFER = 22,

        // <param name="p1"> 
        // Sets what image preprocessing will be applied
        // bit 0 = 1: extract sub regions from a line and submit unprocessed image in separate buffer
        // bit 1 = 1: perform background correction and preprocessing: then main unprocessed image is always suppressed to avoid memory overflows
        // bit 2 = 1: save raw image as 16 bit * max counts, 12 bit if = 0, 10 bit if = 2
        // </param>
        f_PREPROCESS = 23,

        f_TCP_BLOCK_SENDOUT = 24,

        // <param name="p1">Value of operating register</param>
        // <param name="p2">Value of band for vert. Offset</param>
        f_CAM_GET_STATUS = 25,

        // <summary>
        // Stop sending streaming images on TCP. Parameter
        // 0 - do not send processed.6 images through TCP
        // 1 - send all processed images through TCP.
        // </summary>
        f_STOPSTREAMING = 27,

        // <summary>
        // 0 - we want to capture trigger events from digital input pin of camera and emits trigger events ourselves by software command
        // 1 - we want to capture trigger events from digital input pin of camera and don't want software trigger events to be emitted
        // 2 - we do not want to capture trigger pin events and don't want software trigger events to be emitted
        // </summary>
        f_INPUT_TRIGGER_MODE = 42,

        // <summary>
        // 42 = 0: set 0 to allow external software trigger pulses
        // 42 = 1: set to ignore all trigger events
        // </summary>
        f_INPUT_TRIGGER_DIVIDER = 41,

        f_INPUT_TRIGGER_FREQUENCY = 44,

        // <summary>
        // 0 - generate pulse at FVAL/LVAL/exposure only, (edge or step is controlled by cl_camexptrigger)
        // 1 - generate pulse at FVAL/LVAL OR exposure, (edge or step is controlled by cl_camexptrigger)
        // 2 - generate pulse at FVAL/LVAL AND exposure, (edge or step is controlled by cl_camexptrigger)
        // 3 - generate pulse at strobe always - full frame
        // </summary>
        f_OUTPUT_TRIGGER_MODE = 45,

        f_ACQUISITION_BURST_LENGTH = 46,
        f_CAM_SAVE_USER_CONFIG = 52,
        f_CAM_OUTPUT_TRIGGER_PIN_MODE = 56,
        f_CAM_INPUT_TRIGGER_PIN_MODE = 57,

        /// <summary>
        /// Used as a zero parameter for get requests; equals m_SET numerically.
        /// </summary>
        p_NONE = 0x00,

        // Names the simulator keeps its device state under.
        GET_HW_GAIN = f_GAIN,
        GET_INTEGRATIONTIME = f_EXPOSURE,
        GET_CAMERA_FPS = f_FRAMERATE,
        GET_SELECTEDMODE = f_MODE,
        GET_NUMBER_OF_READOUTLINES = 100,
        GET_LOW_CALIBRATION = 101,
    }

    /// <summary>
    /// Pack = 1 keeps the layout byte-exact with the stream: 4 + 1 + 1 + 8 + 8 + 4 + 1 + 4 + 12 =
    /// 43 bytes, which is the default pixel data offset and part of each streamed frame length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FrameHeader
    {
        public uint FrameCounter;
        public byte LostFramesProcessing;
        public byte LostFramesEthernet;
        public ulong InternalTimestampSec;
        public ulong InternalTimestampUsec;
        public float TemperatureCelsius;

        /// <summary>
        /// Marshalled as a single byte so the header size stays 43 and later fields line up with
        /// the wire data.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool TemperatureOkay;

        public float TemperatureFrameCelsius;

        /// <summary>
        /// Fixed buffer keeps the struct blittable, which MemoryMarshal.AsRef in the stream worker
        /// requires.
        /// </summary>
        public unsafe fixed byte Reserved[12];
    }

    public class ImageBuffer
    {
        public ushort[] Buf;
        public bool InUse;
        public bool ToBeUsed;
        public byte[] Data;
        public FrameHeader Header;
    }

    /// <summary>
    /// Sequential layout with fixed-size arrays must match the reply to f_RECV_CONFIG byte for
    /// byte; Init sizes its receive buffer from Marshal.SizeOf of this struct.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1852:Type can be sealed", Justification = "<Pending>")]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CamConfig
    {
        /// <summary>
        /// Exactly 100 chars are marshalled; ToString trims trailing NULs from the padded name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public char[] Name;

        public int AvailableModes;

        /// <summary>
        /// Always 12 slots; only the first AvailableModes entries are meaningful, and SetMode
        /// indexes this array without a bound check.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public CamConfigMode[] Modes;

        public override readonly string ToString()
        {
            return new string(Name).TrimEnd('\0');
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CamConfigMode
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public char[] Name;

        public int CamMode;

        public int MaxValue;

        public int WhitePoint;

        /// <summary>
        /// Used as the frame height when the camera reports a zero resolution.
        /// </summary>
        public int SpatialPixel;

        /// <summary>
        /// Used as the frame width when the camera reports a zero resolution.
        /// </summary>
        public int SpectralBands;

        public int SpectralMin;

        public int SpectralMax;

        public int BlueChannelBandStd;

        public int GreenChannelBandStd;

        public int RedChannelBandStd;

        public int MaxFps;

        public override readonly string ToString()
        {
            return new string(Name).TrimEnd('\0');
        }
    }
}

/*
 * Wraps the native SpecSensor.dll as one shared object whose methods turn each nonzero native
 * return code into a logged exception. Instance() creates the object on first use. Its constructor
 * loads the library with a fixed license file and then reads version information. Callers open a
 * device with SI_Open and pass the returned handle, plus a feature name string, to the getters,
 * setters and commands. Each of these copies the name into a new StringBuilder, calls the native
 * entry point and hands the result code to CheckError. GetEnumList and SetEnumValue add name-based
 * access to enum features on top of the index-based calls, and ClearInstance unloads the library
 * and drops the shared object so the next Instance() loads it again.
 */
using NLog;
using System.Runtime.InteropServices;
using System.Text;

namespace Jallavia.Hardware.Dorvolor;

public class SpecSensorLib
{
    /// <summary>
    /// Lazily filled by Instance() and set back to null by ClearInstance; while it is non-null,
    /// every Instance() call returns this same object.
    /// </summary>
    private static SpecSensorLib _instance;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public static readonly IntPtr SiSystem = IntPtr.Zero;

    /// <summary>
    /// Signatures for functions that native code calls back. A delegate handed to native code is
    /// not kept alive by the marshaller after the registering call returns, so the caller must hold
    /// a reference to it for as long as it stays registered.
    /// </summary>
    public delegate int DataCallbackFunction(IntPtr bufferAddress, long frameSize, long frameNumber, long timeout);
    /// <summary>
    /// The feature name arrives from native code as a UTF-16 string because of the LPWStr
    /// marshalling.
    /// </summary>
    public delegate int FeatureCallbackFunction(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string feature, IntPtr context);

    /// <summary>
    /// Copies count bytes from src to dest with C runtime memcpy semantics and returns dest; the
    /// regions must not overlap.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
    public static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);

    /// <summary>
    /// With CharSet.Auto on Windows, the StringBuilder arguments here and below are marshalled as
    /// wide UTF-16 strings, which matches the PtrToStringUni read in CheckError.
    /// </summary>
    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_RegisterFeatureCallback")]
    private static extern int SI_RegisterFeatureCallbackNative(IntPtr handle, StringBuilder feature, FeatureCallbackFunction function, IntPtr context);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_UnregisterFeatureCallback")]
    private static extern int SI_UnregisterFeatureCallbackNative(IntPtr handle, StringBuilder feature, FeatureCallbackFunction function);

    /// <summary>
    /// An out bool is marshalled by default as a 4-byte Win32 BOOL, so the native side must write a
    /// full 32-bit value.
    /// </summary>
    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_IsImplemented")]
    private static extern int SI_IsImplementedNative(IntPtr handle, StringBuilder feature, out bool implemented);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_IsReadOnly")]
    private static extern int SI_IsReadOnlyNative(IntPtr handle, StringBuilder feature, out bool isReadOnly);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_IsWritable")]
    private static extern int SI_IsWritableNative(IntPtr handle, StringBuilder feature, out bool isWritable);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_IsReadable")]
    private static extern int SI_IsReadableNative(IntPtr handle, StringBuilder feature, out bool isReadable);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetInt")]
    private static extern int SI_GetIntNative(IntPtr handle, StringBuilder feature, out long returnValue);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetIntMax")]
    private static extern int SI_GetIntMaxNative(IntPtr handle, StringBuilder feature, out long returnValue);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetEnumCount")]
    private static extern int SI_GetEnumCountNative(IntPtr handle, StringBuilder feature, out int returnValue);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetFloat")]
    private static extern int SI_GetFloatNative(IntPtr handle, StringBuilder feature, out double returnValue);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetFloatMin")]
    private static extern int SI_GetFloatMinNative(IntPtr handle, StringBuilder feature, out double returnValue);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetFloatMax")]
    private static extern int SI_GetFloatMaxNative(IntPtr handle, StringBuilder feature, out double returnValue);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetBool")]
    private static extern int SI_GetBoolNative(IntPtr handle, StringBuilder feature, out bool returnValue);

    /// <summary>
    /// The output builder is filled by native code, and outputLength tells it how many characters
    /// it may write.
    /// </summary>
    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetEnumStringByIndex")]
    private static extern int SI_GetEnumStringByIndexNative(IntPtr handle, StringBuilder feature, int index, StringBuilder output, int outputLength);

    /// <summary>
    /// The wrapper passes the feature name through this parameter even though it is named output.
    /// </summary>
    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetEnumIndex")]
    private static extern int SI_GetEnumIndexNative(IntPtr handle, StringBuilder output, out int returnValue);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetString")]
    private static extern int SI_GetStringNative(IntPtr handle, StringBuilder feature, StringBuilder stringBuffer, int stringLength);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetFeatureType")]
    private static extern int SI_GetFeatureTypeNative(IntPtr handle, StringBuilder feature, StringBuilder stringBuffer, int stringLength);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_SetFloat")]
    private static extern int SI_SetFloatNative(IntPtr handle, StringBuilder feature, double value);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_SetInt")]
    private static extern int SI_SetIntNative(IntPtr handle, StringBuilder feature, long value);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_SetBool")]
    private static extern int SI_SetBoolNative(IntPtr handle, StringBuilder feature, bool value);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_SetEnumIndex")]
    private static extern int SI_SetEnumIndexNative(IntPtr handle, StringBuilder feature, int value);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_SetString")]
    private static extern int SI_SetStringNative(IntPtr handle, StringBuilder feature, StringBuilder value);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_Command")]
    private static extern int SI_CommandNative(IntPtr handle, StringBuilder feature);

    /// <summary>
    /// Returns a pointer to a native string, which CheckError reads as UTF-16.
    /// </summary>
    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_GetErrorString")]
    private static extern IntPtr SI_GetErrorStringNative(int errorCode);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_Load")]
    private static extern int SI_LoadNative(StringBuilder licensePath);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_Unload")]
    private static extern int SI_UnloadNative();

    /// <summary>
    /// The device handle is written into the out parameter and is only returned to callers after
    /// CheckError accepts the code.
    /// </summary>
    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_Open")]
    private static extern int SI_OpenNative(int deviceIndex, out IntPtr handle);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_Close")]
    private static extern int SI_CloseNative(IntPtr handle);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_RegisterDataCallback")]
    private static extern int SI_RegisterDataCallbackNative(IntPtr handle, DataCallbackFunction function, IntPtr context);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_UnregisterDataCallback")]
    private static extern int SI_UnregisterDataCallbackNative(IntPtr handle);

    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_CreateBuffer")]
    private static extern int SI_CreateBufferNative(IntPtr handle, long bufferSize, out IntPtr frameBuffer);

    /// <summary>
    /// frameSize and frameNumber are passed by reference so native code can write values back into
    /// the caller's variables.
    /// </summary>
    [DllImport("SpecSensor.dll", CharSet = CharSet.Auto, EntryPoint = "SI_Wait")]
    private static extern int SI_WaitNative(IntPtr handle, IntPtr bufferAddress, ref long frameSize, ref long frameNumber, long timeout);

    /// <summary>
    /// Unloads the library and forgets the shared object. Any exception from SI_Unload, including
    /// one CheckError raises for a nonzero code, is swallowed so that _instance is cleared
    /// regardless, and the next Instance() then runs the constructor and SI_Load again.
    /// </summary>
    public static void ClearInstance()
    {
        if (_instance != null)
        {
            try
            {
                _instance.SI_Unload();
            }
            catch { }
            _instance = null;
        }
    }

    /// <summary>
    /// Creates the object only when _instance is null, so the library load in the constructor runs
    /// once per ClearInstance cycle.
    /// </summary>
    public static SpecSensorLib Instance() => _instance ?? (_instance = new SpecSensorLib());

    /// <summary>
    /// CurrentVersion and InstalledVersions are set only in the constructor and stay null if the
    /// version lookup throws.
    /// </summary>
    public Version CurrentVersion { get; }
    public List<Version> InstalledVersions { get; }

    /// <summary>
    /// The library load comes first. If it fails, the constructor throws and no object is produced,
    /// so Instance() leaves _instance null and will retry on the next call. A failed version lookup
    /// is only printed to the console and does not stop construction.
    /// </summary>
    public SpecSensorLib()
    {
        // The license file location is fixed here, and SI_Load is the only place it is passed.
        const string licensePath = "C:/Users/Public/Documents/Dorvolor/SpecSensor.lic";

        try
        {
            // Initialize SpecSensor.dll
            SI_Load(licensePath);
        }
        catch (Exception exc)
        {
            // Only the message text of the original exception is carried into the new one.
            throw new Exception($"Failed to initialize SpecSensor library.\n\n" +
                $"Reason given was:\n{exc.Message}");
        }

        // Read info about the currently installed version and about
        // installed versions of the dll
        try
        {
            // If GetVersion throws, GetInstalledVersions is not attempted, so both properties are
            // left null.
            CurrentVersion = SpecSensorHelper.GetVersion();
            InstalledVersions = SpecSensorHelper.GetInstalledVersions();
        }
        catch (UnauthorizedAccessException uae)
        {
            Console.WriteLine("Access denied: " + uae.Message);
        }
        catch (Exception ex)
        {
            Console.WriteLine("An error occurred: " + ex.Message);
        }
    }

    private void LogNativeCallForDebug(string function, params object[] args)
    {
    }

    /// <summary>
    /// Checks first that the feature exists, throwing if it does not, and then reads the names for
    /// indices 0 to count-1 in order. Each name's array position therefore equals the index
    /// SI_SetEnumIndex expects. For example, a count of 3 yields names for indices 0, 1 and 2, and
    /// a count of 0 yields an empty array.
    /// </summary>
    public string[] GetEnumList(IntPtr handle, string feature)
    {
        VerifyIsImplemented(handle, feature);
        var enumList = new List<string>();
        var enumCount = SI_GetEnumCount(handle, feature);
        for (var i = 0; i < enumCount; i++)
        {
            enumList.Add(SI_GetEnumStringByIndex(handle, feature, i));
        }
        return enumList.ToArray();
    }

    /// <summary>
    /// Throws a plain Exception naming the feature when the handle reports it as not implemented.
    /// If the native check itself returns an error code, CheckError throws before this test is
    /// reached.
    /// </summary>
    public void VerifyIsImplemented(IntPtr handle, string feature)
    {
        if (!SI_IsImplemented(handle, feature))
        {
            throw new Exception($"The requested feature '{feature}' is not supported by the specified handle.");
        }
    }

    /// <summary>
    /// Matches names with case-sensitive ordinal Equals, and the first match wins. For example,
    /// with the list ["Off", "On"] and "On", index 1 is set and the method returns. "on" matches
    /// neither name and falls through to the exception.
    /// </summary>
    public void SetEnumValue(IntPtr handle, string feature, string enumToSet)
    {
        var enumList = GetEnumList(handle, feature);
        for (var i = 0; i < enumList.Length; i++)
        {
            if (enumList[i].Equals(enumToSet))
            {
                SI_SetEnumIndex(handle, feature, i);
                return;
            }
        }
        // When no name matches, the feature is left unchanged and the available names are thrown.
        var msgBuilder = new StringBuilder();
        // Each available name is appended as " -" plus the name with no line break, so the list
        // above gives " -Off -On" after the header line.
        msgBuilder.Append($"The specified enum '{enumToSet}' did not exist within the feature '{feature}'. List of available enums to use:\n");
        foreach (var enum1 in enumList)
        {
            msgBuilder.Append(" -" + enum1);
        }
        throw new Exception(msgBuilder.ToString());
    }

    /// <summary>
    /// A code of 0 is success and returns at once. Any other code is turned into text through the
    /// native error-string call, logged and thrown. The native function is called directly instead
    /// of through a wrapper, so a failure while fetching the text does not loop back into
    /// CheckError.
    /// </summary>
    private void CheckError(int errorCode)
    {
        if (errorCode == 0)
        {
            return;
        }

        string errorString;
        try
        {
            LogNativeCallForDebug("SI_GetErrorString", errorCode);
            // SI_GetErrorString
            errorString = Marshal.PtrToStringUni(SI_GetErrorStringNative(errorCode));
        }
        catch (Exception ex)
        {
            // If fetching the text fails, the lookup exception is logged, and the exception thrown
            // carries only the numeric code.
            Logger.Error(ex, $"Unknown exception when getting error code. Code was: {errorCode}");
            throw new Exception($"Unknown exception when getting error code. Code was: {errorCode}");
        }
        Logger.Error($"Error from SpecSensor. Error message was: {errorString}. Code was: {errorCode}");
        // This throw sits after the try block, so the catch above covers only the text lookup and
        // not this exception.
        throw new Exception($"Error from SpecSensor. Error message was: {errorString}. Code was: {errorCode}");
    }

    public void SI_RegisterFeatureCallback(IntPtr handle, string feature, FeatureCallbackFunction function, IntPtr context)
    {
        LogNativeCallForDebug("SI_RegisterFeatureCallback", handle, feature, function, context);
        // new StringBuilder(null) gives an empty builder, so a null feature name reaches native
        // code as an empty string. The delegate passed here must stay referenced until it is
        // unregistered.
        CheckError(SI_RegisterFeatureCallbackNative(handle, new StringBuilder(feature), function, context));
    }

    public void SI_UnregisterFeatureCallback(IntPtr handle, string feature, FeatureCallbackFunction function)
    {
        LogNativeCallForDebug("SI_UnregisterFeatureCallback", handle, feature, function);
        // Passes the delegate and name used at registration so the native side can identify which
        // callback to remove.
        CheckError(SI_UnregisterFeatureCallbackNative(handle, new StringBuilder(feature), function));
    }

    public bool SI_IsImplemented(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_IsImplemented", handle, feature);
        CheckError(SI_IsImplementedNative(handle, new StringBuilder(feature), out var implemented));
        return implemented;
    }

    public bool SI_IsReadOnly(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_IsReadOnly", handle, feature);
        CheckError(SI_IsReadOnlyNative(handle, new StringBuilder(feature), out var isReadOnly));
        return isReadOnly;
    }

    public bool SI_IsWritable(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_IsWritable", handle, feature);
        CheckError(SI_IsWritableNative(handle, new StringBuilder(feature), out var isWritable));
        return isWritable;
    }

    public bool SI_IsReadable(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_IsReadable", handle, feature);
        CheckError(SI_IsReadableNative(handle, new StringBuilder(feature), out var isReadable));
        return isReadable;
    }

    /// <summary>
    /// The getters below share one pattern: the out value is returned only after CheckError accepts
    /// the code, and on a nonzero code the exception is thrown and the value is discarded.
    /// </summary>
    public long SI_GetInt(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_GetInt", handle, feature);
        CheckError(SI_GetIntNative(handle, new StringBuilder(feature), out var returnValue));
        return returnValue;
    }

    public long SI_GetIntMax(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_GetIntMax", handle, feature);
        CheckError(SI_GetIntMaxNative(handle, new StringBuilder(feature), out var returnValue));
        return returnValue;
    }

    /// <summary>
    /// Native code writes an int, which is widened to long here, and GetEnumList compares its int
    /// loop counter against this long.
    /// </summary>
    public long SI_GetEnumCount(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_GetEnumCount", handle, feature);
        CheckError(SI_GetEnumCountNative(handle, new StringBuilder(feature), out var returnValue));
        return returnValue;
    }

    public double SI_GetFloat(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_GetFloat", handle, feature);
        CheckError(SI_GetFloatNative(handle, new StringBuilder(feature), out var returnValue));
        return returnValue;
    }

    public double SI_GetFloatMin(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_GetFloatMin", handle, feature);
        CheckError(SI_GetFloatMinNative(handle, new StringBuilder(feature), out var returnValue));
        return returnValue;
    }

    public double SI_GetFloatMax(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_GetFloatMax", handle, feature);
        CheckError(SI_GetFloatMaxNative(handle, new StringBuilder(feature), out var returnValue));
        return returnValue;
    }

    public bool SI_GetBool(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_GetBool", handle, feature);
        CheckError(SI_GetBoolNative(handle, new StringBuilder(feature), out var returnValue));
        return returnValue;
    }

    public string SI_GetEnumStringByIndex(IntPtr handle, string feature, int index)
    {
        // The capacity of 4096 characters is also the length passed to native code, so the buffer
        // size and the limit given to the library agree.
        var output = new StringBuilder(4096);
        LogNativeCallForDebug("SI_GetEnumStringByIndex", handle, feature, index);
        CheckError(SI_GetEnumStringByIndexNative(handle, new StringBuilder(feature), index, output, 4096));
        return output.ToString();
    }

    public int SI_GetEnumIndex(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_GetEnumIndexNative", handle, feature);
        CheckError(SI_GetEnumIndexNative(handle, new StringBuilder(feature), out var returnValue));
        return returnValue;
    }

    public string SI_GetString(IntPtr handle, string feature)
    {
        // Uses the same 4096-character buffer and length pairing as the enum-name read.
        var stringBuffer = new StringBuilder(4096);
        LogNativeCallForDebug("SI_GetString", handle, feature);
        CheckError(SI_GetStringNative(handle, new StringBuilder(feature), stringBuffer, 4096));
        return stringBuffer.ToString();
    }

    public string SI_GetFeatureType(IntPtr handle, string feature)
    {
        // Reads the feature's type name into a 4096-character buffer in the same way as
        // SI_GetString.
        var stringBuffer = new StringBuilder(4096);
        LogNativeCallForDebug("SI_GetFeatureType", handle, feature);
        CheckError(SI_GetFeatureTypeNative(handle, new StringBuilder(feature), stringBuffer, 4096));
        return stringBuffer.ToString();
    }

    public void SI_SetFloat(IntPtr handle, string feature, double value)
    {
        LogNativeCallForDebug("SI_SetFloat", handle, feature, value);
        CheckError(SI_SetFloatNative(handle, new StringBuilder(feature), value));
    }

    public void SI_SetInt(IntPtr handle, string feature, long value)
    {
        LogNativeCallForDebug("SI_SetInt", handle, feature, value);
        CheckError(SI_SetIntNative(handle, new StringBuilder(feature), value));
    }

    public void SI_SetBool(IntPtr handle, string feature, bool value)
    {
        LogNativeCallForDebug("SI_SetBool", handle, feature, value);
        CheckError(SI_SetBoolNative(handle, new StringBuilder(feature), value));
    }

    /// <summary>
    /// SetEnumValue uses this with an index taken from GetEnumList's array position.
    /// </summary>
    public void SI_SetEnumIndex(IntPtr handle, string feature, int value)
    {
        LogNativeCallForDebug("SI_SetEnumIndex", handle, feature, value);
        CheckError(SI_SetEnumIndexNative(handle, new StringBuilder(feature), value));
    }

    public void SI_SetString(IntPtr handle, string feature, string value)
    {
        LogNativeCallForDebug("SI_SetString", handle, feature, value);
        // The value is also copied into its own StringBuilder, so a null value is sent as an empty
        // string.
        CheckError(SI_SetStringNative(handle, new StringBuilder(feature), new StringBuilder(value)));
    }

    public void SI_Command(IntPtr handle, string feature)
    {
        LogNativeCallForDebug("SI_Command", handle, feature);
        CheckError(SI_CommandNative(handle, new StringBuilder(feature)));
    }

    public void SI_Load(string licensePath)
    {
        LogNativeCallForDebug("SI_Load", licensePath);
        // Called by the constructor with the fixed license path, and a nonzero code here makes the
        // constructor fail.
        CheckError(SI_LoadNative(new StringBuilder(licensePath)));
    }

    public void SI_Unload()
    {
        LogNativeCallForDebug("SI_Unload");
        // When called through ClearInstance, an exception raised here is swallowed there.
        CheckError(SI_UnloadNative());
    }

    public IntPtr SI_Open(int deviceIndex)
    {
        LogNativeCallForDebug("SI_Open", deviceIndex);
        // The handle written by native code is returned only if the call succeeded, and it is the
        // value the feature methods take as their first argument.
        CheckError(SI_OpenNative(deviceIndex, out var handle));
        return handle;
    }

    public void SI_Close(IntPtr handle)
    {
        LogNativeCallForDebug("SI_Close", handle);
        CheckError(SI_CloseNative(handle));
    }

    public void SI_RegisterDataCallback(IntPtr handle, DataCallbackFunction function, IntPtr context)
    {
        LogNativeCallForDebug("SI_RegisterDataCallback", handle, function, context);
        // The delegate must stay referenced by the caller while native code may still invoke it,
        // that is, until SI_UnregisterDataCallback succeeds.
        CheckError(SI_RegisterDataCallbackNative(handle, function, context));
    }

    public void SI_UnregisterDataCallback(IntPtr handle)
    {
        LogNativeCallForDebug("SI_UnregisterDataCallback", handle);
        CheckError(SI_UnregisterDataCallbackNative(handle));
    }

    public IntPtr SI_CreateBuffer(IntPtr handle, long bufferSize)
    {
        LogNativeCallForDebug("SI_CreateBuffer", handle, bufferSize);
        // Returns the native buffer pointer written by the call, sized by the bufferSize passed
        // in.
        CheckError(SI_CreateBufferNative(handle, bufferSize, out var buffer));
        return buffer;
    }

    /// <summary>
    /// Skips the debug logging hook and passes the result straight to CheckError. The ref arguments
    /// let native code report the frame size and frame number back into the caller's variables, and
    /// timeout is forwarded unchanged.
    /// </summary>
    public void SI_Wait(IntPtr handle, IntPtr bufferAddress, ref long frameSize, ref long frameNumber, long timeout) => CheckError(SI_WaitNative(handle, bufferAddress, ref frameSize, ref frameNumber, timeout));
}

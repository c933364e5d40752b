/*
 * Creates and tracks motor drivers. A requested device name is matched against a registry of
 * driver types, and a new driver is built by reflection, given a fresh guid and wired to send
 * events to the runtime. It is then kept in an InitializedMotors collection under that guid. When
 * no name is given, the runtime's selected sample mover initializes its own motors through a
 * callback into the named overload, and the resulting guids are returned as a JSON summary.
 * Disconnect and Dispose release drivers held in that collection.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.TestSampleMover;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.ZalneTia;
using Jallavia.Hardware.ZalneTia.ZalneTiaMotorDriverBase;
using Jallavia.Hardware.InnoSpec;
using Jallavia.Hardware.Jallavia;
using Jallavia.Hardware.Dorvolor.SchneiderMotor;
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Jallavia.Breeze.Runtime.Devices.Motors.MotorLoading;

public class MotorLoader : DeviceLoader, IDisposable
{
    /// <summary>
    /// Static registry shared by every loader instance, so SetAvailableDevices changes lookups for
    /// all of them.
    /// </summary>
    protected static List<Type> Devices;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    static MotorLoader()
    {
        Devices =
        [
            typeof(IxvaniaInspectorHeightMotor),
            typeof(IxvaniaInspectorWhiteRefMotor),
            typeof(StepperTableNtMotor),
            typeof(ZalneTiaStepperTableMotor),
            typeof(ZalneTiaFocusMotor),
            typeof(ZalneTiaWhiteReferenceMotor),
            typeof(ZalneTiaCameraLiftMotor),
            typeof(ZalneTiaCameraLiftModbusMotor),
            typeof(ZalneTiaCoreScannerTableMotor),
            typeof(TestSampleMoverTray),
            typeof(TestSampleMoverConveyor),
            typeof(CameraIndexSampleMover),
            typeof(SchneiderMotorTray),
            typeof(CDA3000),
            typeof(CDE3000),
            typeof(GenericSampleMover)
        ];
    }

    /// <summary>
    /// Spreads the registry into a new collection, so a later SetAvailableDevices does not change a
    /// sequence already handed out.
    /// </summary>
    public IEnumerable<Type> AvailableDevices => [.. Devices];

    public static void SetAvailableDevices(Type[] deviceTypes)
    {
        // Replaces the whole registry; any type left out can no longer be found by name.
        Devices = deviceTypes.ToList();
    }

    private readonly InitializedMotors _initializedMotors = new();

    public MotorLoader()
    {
    }
    public string InitializeMotor(CommandArgs arguments, Runtime runtime = null)
    {
        var deviceName = arguments.GetValueOrDefault("DeviceName");
        //If there is no device name, check if there is a sample mover setting
        var sampleMoverSetting = runtime?.ReloadSampleMoverSetting();
        Logger.Info("Initializing motor with device name " + deviceName);
        // With an empty name the selected sample mover is used instead. If runtime is null the
        // setting is null too, so the caller gets the message string instead of a guid.
        if (string.IsNullOrEmpty(deviceName))
        {
            if (sampleMoverSetting == null || sampleMoverSetting.Settings.SelectedMover == null)
            {
                return "No sample mover selected";
            }
            var selectedMover = sampleMoverSetting.Settings.SelectedMover;
            Logger.Info("Initializing sample mover: " + selectedMover.DeviceName + ", using camera settings from BreezeProperties.xml");
            var camerasInitialized = runtime?.CameraLoader.GetCameras();
            Dictionary<string, string> motorInfoMap = new();
            // Called once per motor of the mover. Each failure is caught here so the remaining
            // motors still get initialized: MotorNotFoundException is skipped silently, and any
            // other exception is logged as a warning.
            selectedMover.InitializeMotors(arguments, (args, name) =>
            {
                try
                {
                    var guid = InitializeMotor(args, runtime, name);
                    // Only guids present in the collection are recorded. The Contains check keeps
                    // a reused driver from being added to the mover's list twice.
                    if (!string.IsNullOrEmpty(guid) && _initializedMotors.TryGetValue(guid, out var initializedMotor))
                    {
                        motorInfoMap[guid] = initializedMotor.GetType().Name;
                        if (!selectedMover.Motors.Contains(initializedMotor))
                        {
                            selectedMover.Motors.Add(initializedMotor);
                        }
                    }
                }
                catch (MotorNotFoundException)
                {
                    //Skip this motor, we can't add it.
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Failed to initialize motor: " + name);
                }
            }, camerasInitialized);
            
            // Example result:
            // {"sampleMover":"GenericSampleMover","motors":{"<guid>":"ZalneTiaFocusMotor"}}.
            return System.Text.Json.JsonSerializer.Serialize(new { sampleMover = selectedMover.DeviceName, motors = motorInfoMap });
        }
        else
        {
            return InitializeMotor(arguments, runtime, deviceName);
        }
    }
    
    public string InitializeMotor(CommandArgs arguments, Runtime runtime, string deviceName)
    {
        // If a guid for this name is found, it is returned and no second driver is created.
        var initializedDeviceGuid = _initializedMotors.FindExistingInstance(deviceName);

        if (initializedDeviceGuid == null)
        {
            Logger.Info("No existing instance found, creating new instance");
            // Matches on the short type name, e.g. "ZalneTiaFocusMotor", not the
            // namespace-qualified name.
            var motorType = GetMotorInformation(AvailableDevices, deviceName)
                            ?? throw new CodedException("Could not find the specified motor.\n" + ListAvailableDevices(AvailableDevices));

            var comboMotor = CreateMotorInstance(motorType)
                                ?? throw new CodedException($"Could not find any motor with the name {deviceName}\n" + ListAvailableDevices(AvailableDevices));

            Logger.Info("Initializing motor");
            comboMotor.Id = Guid.NewGuid();
            initializedDeviceGuid = comboMotor.Id.ToString();//Generate a new guid for the device
            // The handler exists before Initialize and StartEventPublication run. With a null
            // runtime, events are dropped.
            comboMotor.EventBus = (t, d) => runtime?.SendEvent(new RuntimeEvent(t, d, CodedMessage.MotorRuntimeEvent.Code));
            comboMotor.Initialize(arguments);
            comboMotor.StartEventPublication();
            // The driver is stored only after Initialize returns, so a driver whose Initialize
            // throws is never tracked.
            _initializedMotors.Add(initializedDeviceGuid, comboMotor);
            
            // Every camera the runtime has loaded is told the new motor's type.
            runtime?.CameraLoader.GetCameras().ForEach(c =>
            {
                c.SetMotorType(comboMotor.Type);
            });
        }
        else
        {
            Logger.Info("Already existing instance found, returning existing instance");
        }

        return initializedDeviceGuid;
    }

    public void Add(MotorDriver sampleMover)
    {
        _initializedMotors.Add("Test", sampleMover);
    }

    private static MotorDriver CreateMotorInstance(Type motorType)
    {
        try
        {
            // This type yields its shared static Motor rather than a newly constructed driver.
            if (motorType == typeof(CameraIndexSampleMover))
            {
                return CameraIndexSampleMover.Motor;
            }

            // Needs a public parameterless constructor.
            return (MotorDriver?)Activator.CreateInstance(motorType);
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            // Reflection wraps constructor exceptions, so the inner one is rethrown to give the
            // caller the real cause.
            if (e.InnerException != null)
            {
                //Unpack said exception
                throw e.InnerException;
            }

            throw;
        }
    }

    private static Type GetMotorInformation(IEnumerable<Type> motors, string name)
    {
        // First match in registry order wins if two types share a name.
        return (from motor in motors where motor.Name == name select motor).FirstOrDefault();
    }

    public MotorDriver GetInitializedDevice(string guid)
    {
        if (_initializedMotors.TryGetValue(guid, out MotorDriver motor))
        {
            return motor;
        }

        // Unknown guids throw rather than return null.
        throw new CodedException($"Could not find motor with the specified guid: {guid}");
    }

    internal bool DisconnectMotor(string motorId)
    {
        var camera = GetInitializedDevice(motorId);
        if (camera == null) return false;

        // Removed before disposal so the collection no longer returns the disposed driver.
        _initializedMotors.Remove(motorId);
        camera.Dispose();
        return true;
    }

    public InitializedMotors InitializedMotors => _initializedMotors;
    public void Dispose()
    {
        // Releases every driver the collection still holds.
        _initializedMotors.Dispose();
    }
}

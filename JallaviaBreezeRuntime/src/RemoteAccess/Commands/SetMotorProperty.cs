using NLog;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.ZalneTia;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

/// <summary>
/// Set value to a property of a motor
/// </summary>
public class SetMotorProperty: Command
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Update property based on the arguments. The arguments must contain these entries:
    /// "MotorId": Id of the motor
    /// "Property": Name of the property
    /// "Value": New desired value to set
    /// </summary>
    /// <param name="arguments"></param>
    /// <param name="runtime"></param>
    /// <returns>Command result</returns>
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var motorId = arguments.GetValueOrThrowException("MotorId");
        MotorDriver motor = runtime.GetInitializedMotor(motorId);
        
        var keyName = arguments.GetValueOrThrowException<string>("Property");
        var value = arguments.GetValue("Value", "");
        // Only ToggleExternalShutter is handled; any other property name is silently ignored and
        // still returns success.
        switch (keyName)
        {
            case var name when name == nameof(ZalneTiaCoreScannerTableMotor.ToggleExternalShutter):
                if (motor is ZalneTiaCoreScannerTableMotor hms)
                {
                    // An empty or missing Value makes bool.Parse throw.
                    hms.ToggleExternalShutter(bool.Parse(value));
                }
                else
                {
                    Logger.Warn("Motor does not support external shutter control");
                }
                break;
        }

        return new CommandResult();
    }
}

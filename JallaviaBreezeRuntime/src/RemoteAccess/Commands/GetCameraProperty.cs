/*
 * Remote command that reads any public property of the selected camera by name, through
 * reflection, and returns its text form.
 */
using System;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class GetCameraProperty : Command
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var camera = runtime.GetCameraFromArguments(arguments);
            var property = arguments.GetValueOrThrowException<string>("Property");

            var type = camera.GetType();
            var propertyInfo = type.GetProperty(property) ?? throw new ArgumentException($"Property '{property}' not found on camera '{type.Name}'");
            var name = propertyInfo.GetValue(camera).ToString();
            // Every comma in the text becomes a dot, not only decimal separators. The second
            // result argument is true only when the text is under 1000 characters.
            name = name.Replace(",", "."); // Fix for regional issues, always assume dot as delimiter
            return new CommandResult(name, name.Length < 1000L);
        }
    }
}

/*
 * Sets one camera property chosen by the arguments and returns the value read back, formatted with
 * the invariant culture. Enum properties are parsed by name, and other types go through ChangeType
 * with the invariant culture. A change to IntegrationTime or Mode reloads the camera's references
 * from the latest files.
 */
using System;
using Jallavia.Breeze.Api;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using System.Globalization;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Hardware.Device.Diagnostic;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class SetCameraProperty : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var camera = runtime.GetCameraFromArguments(arguments);
        var (propertyInfo, value) = arguments.GetPropertyValue(camera);
        var type = propertyInfo.PropertyType;
        object changedValue;
        if (type.IsEnum)
        {
            changedValue = Enum.Parse(type, value);
        }
        else
        {
            changedValue = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        object? oldTimeBasedProperty = null;
        bool timeBasedProperty = propertyInfo.Name is "IntegrationTime" or "Mode";
        if (timeBasedProperty)
        {
            // For Mode on an IModes camera, the old value is the mode ID as a string. Otherwise it
            // is the current property value.
            oldTimeBasedProperty = propertyInfo.Name == "Mode" && camera is IModes im ? im.GetModeId().ToString() : propertyInfo.GetValue(camera);
        }

        propertyInfo.SetValue(camera, changedValue);

        // References reload only when Equals reports the old and new values as different.
        if (timeBasedProperty && !Equals(oldTimeBasedProperty, changedValue))
        {
            runtime.ReferenceHandler.SetAllReferencesFromLatestFiles(camera, false, null);
        }

        return new CommandResult(string.Format(CultureInfo.InvariantCulture, "{0}", propertyInfo.GetValue(camera)));
    }
}

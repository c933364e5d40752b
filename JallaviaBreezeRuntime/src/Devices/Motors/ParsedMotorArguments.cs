/*
 * Fills motor settings from named command arguments by reflection, matching each public property
 * of this class to an argument of the same name. Enum properties are parsed from their names, and
 * the others are converted with en-US number formatting. The first argument that is missing or
 * fails to convert stops construction with a CodedException. For enum properties, that exception's
 * message also lists the allowed names.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;

using Jallavia.Breeze.Api.ErrorHandling;

using Jallavia.Hardware.Device;
using MotorDirection = Jallavia.Hardware.Device.Devices.Motors.MotorDirection;
using MotorDriveMode = Jallavia.Hardware.Device.Devices.Motors.MotorDriveMode;
using Jallavia.Hardware.Device.Devices.Motors;
using System.Linq;


namespace Jallavia.Breeze.Runtime.Devices.Motors
{
    internal class ParsedMotorArguments
    {
        public float Speed { get; private set; }
        public float Destination { get; private set; }
        public MotorDirection Direction { get; private set; } = MotorDirection.Clockwise;
        public MotorDriveMode DriveMode { get; private set; } = MotorDriveMode.Normal;

        public ParsedMotorArguments(CommandArgs parser)
        {
            StringBuilder errorMessage = new();

            // A fixed culture makes "2.5" parse as 2.5 whatever the machine's regional settings
            // are.
            var probeCultureInforamtion = CultureInfo.GetCultureInfo("en-US");
            // Every property is required, so adding a public property here also makes a new
            // argument mandatory.
            foreach (var property in GetType().GetProperties())
            { 
                var propertyValue = parser.GetValue(property.Name);
                
                // A missing argument and an empty one are treated the same way.
                if (string.IsNullOrEmpty(propertyValue))
                {
                    errorMessage.Append($"Failed to find argument {property.Name}");
                    GetEnumListing(property, errorMessage);
                    throw new CodedException(errorMessage.ToString());
                }

                try
                {
                    if (property.PropertyType.IsEnum)
                    {
                        // Enum.Parse matches names case-sensitively, so "clockwise" fails for
                        // Clockwise and falls into the catch below.
                        property.SetValue(this, Enum.Parse(property.PropertyType, propertyValue));
                    }
                    else
                    {
                        var conversionType = Type.GetTypeCode(property.PropertyType);
                        // The type code lets Convert.ChangeType turn the string into the
                        // property's primitive type, such as Single for Speed.
                        property.SetValue(this, Convert.ChangeType(propertyValue, conversionType, probeCultureInforamtion));
                    }
                }
                catch
                {
                    errorMessage.Append($"Failed to set value for argument '{property.Name}', value was: {propertyValue}");
                    GetEnumListing(property, errorMessage);
                    throw new CodedException(errorMessage.ToString());
                }
            }
        }

        /// <summary>
        /// Appends nothing for non-enum properties, so plain numeric errors carry no value list.
        /// </summary>
        private static void GetEnumListing(PropertyInfo property, StringBuilder errorMessage)
        {
            if(!property.PropertyType.IsEnum)
                return;

            errorMessage.Append("\nPossible values are:");

            foreach(var possibleValue in Enum.GetNames(property.PropertyType))
                errorMessage.Append("\n - " + possibleValue);
        }
    }
}

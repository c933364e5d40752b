/*
 * Checks how CommandArgs reads typed values from its JSON text and how it picks a camera property
 * from it. The culture tests switch the current culture to one that writes decimals with a comma,
 * so culture-dependent parsing or formatting would fail them. Each of those tests restores the
 * culture in a finally block.
 */
using System.Globalization;
using Jallavia.Breeze.Runtime.DataCamera;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;

namespace Jallavia.Breeze.Runtime.Tests;

public class CommandArgsTests
{
    [Fact]
    public void ValuesConvertWithTheInvariantCultureAndMissingKeysGiveDefaults()
    {
        var culture = CultureInfo.CurrentCulture;
        // sv-SE uses a comma as the decimal separator, so the results below show which conversions
        // ignore the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
        try
        {
            var args = new CommandArgs("""
                {"Command":"X","Id":1,"Rate":"12,5","Count":"7","Number":3.5,"Flag":"True","Json":true,
                 "List":"1; 2;3","Direction":"Reverse","Empty":null}
                """);

            // The quoted comma form "12,5" must still read as 12.5 under this culture.
            Assert.Equal(12.5f, args.GetValueFloat("Rate", 0));
            Assert.Equal(7, args.GetValueInt("Count"));
            // The JSON number 3.5 gives 3, so the fraction is dropped rather than rounded.
            Assert.Equal(3, args.GetValueInt("Number"));
            // The number comes back as invariant text, "3.5" and not "3,5".
            Assert.Equal("3.5", args.GetValueOrDefault("Number"));
            Assert.True(args.GetValueBool("Flag"));
            Assert.True(args.GetValueBool("Json"));
            // The list is split on ';', and the spaces around an item are tolerated.
            Assert.Equal([1, 2, 3], args.GetValueList<int>("List"));
            Assert.Equal(MotorDirection.Reverse, args.GetValueOrThrowException<MotorDirection>("Direction"));

            Assert.Equal(0, args.GetValueInt("Missing"));
            Assert.False(args.GetValueBool("Missing"));
            Assert.Null(args.GetValueOrDefault("Missing"));
            Assert.Equal(0, args.GetValue<int>("Missing"));
            // A key present with a JSON null counts as present, so the fallback is not used.
            Assert.Null(args.GetValue("Empty", "fallback"));
            Assert.Null(args.GetValueList<int>("Missing"));
            // Unlike the integer reader, the bool reader throws on text it cannot read.
            Assert.Throws<FormatException>(() => args.GetValueBool("Count"));
            // Assert.Throws requires the exact type Exception, not a subclass.
            Assert.Throws<Exception>(() => args.GetValueOrThrowException<MotorDirection>("Count2"));
        }
        finally
        {
            // The culture is restored so that later tests on this thread see the original.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void NonNumericIntegerArgumentGivesTheFallback()
    {
        // Text that is not a number falls back to the given default instead of throwing.
        Assert.Equal(30, new CommandArgs("""{"Command":"Move","Timeout":"soon"}""").GetValueInt("Timeout", 30));
    }

    [Fact]
    public void PropertyValueIsTheFirstCameraPropertyNamedByAnArgumentOtherThanTheIds()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
        try
        {
            // The camera is used only as a target for reading and setting properties.
            var camera = new DataServerCamera(null!);

            // Command, Id and CameraId are skipped, which leaves FrameRate, and its value comes
            // back in the invariant form "12.5".
            var (property, value) = new CommandArgs("""{"Command":"SetCameraProperty","Id":"4","CameraId":0,"FrameRate":12.5}""").GetPropertyValue(camera);
            Assert.Equal("FrameRate", property.Name);
            Assert.Equal("12.5", value);
            // ChangeType with the invariant culture turns the text into the property's float.
            property.SetValue(camera, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            Assert.Equal(12.5f, camera.FrameRate);

            (property, value) = new CommandArgs("""{"Id":1,"CameraId":1,"FlipPixels":true}""").GetPropertyValue(camera);
            // The JSON true becomes the text "True".
            Assert.Equal(("FlipPixels", "True"), (property.Name, value));

            // With no argument left besides the ids, no property can be chosen.
            Assert.ThrowsAny<Exception>(() => new CommandArgs("""{"Id":1,"CameraId":0}""").GetPropertyValue(camera));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}

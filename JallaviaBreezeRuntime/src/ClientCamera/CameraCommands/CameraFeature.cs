/*
 * Builds set and get requests for named camera features. Each set overload adds the feature name,
 * then a JSON text argument whose inner pair starts with a number fixed by the overload's value
 * type. The single-argument overload sends only the name, as a get.
 */
using System.Globalization;

namespace Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;

public class CameraFeature : CameraRequest {
    public CameraFeature() { }

    public CameraFeature(string command, string value) {
        Method = "cortex.set";
        Params.Add(command);
        // The value is spliced in unquoted, so it must already be valid JSON text: "5" gives
        // {"args":[[10, 5]]}.
        Params.Add("{\"args\":[[10, " + value + "]]}");
    }

    /// <summary>
    /// Set value with 1 decimal
    /// </summary>
    /// <param name="command"></param>
    /// <param name="value"></param>
    public CameraFeature(string command, double value) {
        Method = "cortex.set";
        Params.Add(command);
        Params.Add("{\"args\":[[6, " + string.Format(CultureInfo.InvariantCulture, "{0:F1}", value) + "]]}");
    }

    public CameraFeature(string command, float value) {
        Method = "cortex.set";
        Params.Add(command);
        Params.Add("{\"args\":[[38, " + string.Format(CultureInfo.InvariantCulture, "{0:F1}", value) + "]]}");
    }

    public CameraFeature(string command, bool value) {
        Method = "cortex.set";
        Params.Add(command);
        // Lowercased so True becomes the JSON literal true.
        Params.Add("{\"args\":[[1, " + value.ToString().ToLower() + "]]}");
    }

    public CameraFeature(string command) {
        Method = "cortex.get";
        Params.Add(command);
    }
}

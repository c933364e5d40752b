/*
 * Adds a ToJson extension that serializes any camera request with the shared converter settings.
 */
using Newtonsoft.Json;

namespace Jallavia.Breeze.Runtime.ClientCamera.CameraCommands;

public static class Serialize3 {
    public static string ToJson(this CameraMethod self) {
        return JsonConvert.SerializeObject(self, Converter.Settings);
    }
}

/*
 * Loads and saves a two-field settings object as camel-case YAML at BreezePaths.SettingFilePath.
 * GetSettings returns null when the file is missing and skips unknown YAML keys. SetSettings
 * overwrites the whole file, so a caller changes one field by reading, editing and writing back.
 */
using System.IO;
using Jallavia.Breeze.Client.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Jallavia.Breeze.Api.Settings;

public static class BreezeSettings
{
    public class Settings
    {
        public string RootFolder { get; set; }
        public string[] Recent { get; set; }
    }

    public static Settings GetSettings()
    {
        if (!File.Exists(BreezePaths.SettingFilePath))
        {
            // Callers must handle null here, as distinct from a Settings whose fields are empty.
            return null;
        }

        using (StreamReader reader = new StreamReader(BreezePaths.SettingFilePath))
        {
            IDeserializer deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();

            return deserializer.Deserialize<Settings>(reader);
        }
    }

    public static void SetSettings(Settings settings)
    {
        ISerializer serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        using (StreamWriter writer = new StreamWriter(BreezePaths.SettingFilePath))
        {
            serializer.Serialize(writer, settings);
        }
    }
}

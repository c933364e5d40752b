/*
 * Loads the workspace's configuration.yaml into ConfigurationData. A missing file yields null
 * rather than an error. A workflow that sets both a name and an id is rejected with
 * ArgumentException.
 */
using System;
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Jallavia.Breeze.Runtime.Config;

public static class ServiceConfigurationReader
{
    public const string ConfigurationFileName = "configuration.yaml";

    /// <summary>
    /// Reads configuration from a configuration file.
    /// </summary>
    /// <param name="workspacePath"></param>
    /// <returns>ConfigurationData object or null</returns>
    public static ConfigurationData ReadConfiguration(string workspacePath)
    {
        var configFile = Path.Combine(workspacePath, ConfigurationFileName);
        if (!File.Exists(configFile))
        {
            return null;
        }

        using var configReader = new StreamReader(configFile);

        // Camel-case naming maps YAML keys such as workflow and commands to the PascalCase
        // properties.
        var deserializer =
            new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();
        var configData = deserializer.Deserialize<ConfigurationData>(configReader);
        // Replaces any path read from the file with the location the file was actually loaded
        // from.
        configData.ConfigurationFilePath = configFile;
        // Either field alone passes, and so does neither.
        if (!string.IsNullOrEmpty(configData.Workflow.Name) && !string.IsNullOrEmpty(configData.Workflow.Id))
        {
            throw new ArgumentException("Workflow Id and Name cannot be specified at the same time");
        }

        return configData;
    }
}

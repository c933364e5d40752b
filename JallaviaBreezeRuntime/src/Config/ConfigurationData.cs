using System.Collections.Generic;

namespace Jallavia.Breeze.Runtime.Config;

/// <summary>
/// Filled from camelCase YAML keys.
/// </summary>
public class ConfigurationData
{
    /// <summary>
    /// Path to the configuration file
    /// </summary>
    public string ConfigurationFilePath { get; set; }

    /// <summary>
    /// Workflow is a set of commands to be executed
    /// </summary>
    public WorkFlow Workflow { get; set; }
}

public class WorkFlow
{
    public string Id { get; set; }
    public string Name { get; set; }
    public List<Command> Commands { get; set; }
}

using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess;

/// <summary>
/// Commands cannot loop for long times, use delayed result
/// </summary>
public abstract class Command
{
    /// <summary>
    /// The class name is the command name used in lookups.
    /// </summary>
    public string Name => GetType().Name;

    public abstract CommandResult Execute(CommandArgs arguments, Runtime runtime);
}

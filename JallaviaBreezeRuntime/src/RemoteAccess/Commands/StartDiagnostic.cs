/*
 * Starts a diagnostic log to the file named by File through the static Runtime.StartDiagnostic. A
 * null or empty name throws CodedException before anything starts.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

/// <summary>
/// Start a diagnostic log on the given filename
/// </summary>
public class StartDiagnostic : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var filename = arguments.GetValue("File");
        if (string.IsNullOrEmpty(filename))
        {
            throw new CodedException("Argument File is null or empty");
        }

        Runtime.StartDiagnostic(filename);
        return new CommandResult();
    }
}

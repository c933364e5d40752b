/*
 * Forwards a client event to the runtime, built from the required Name, an optional Message and a
 * Code that defaults to -1, and returns an empty result.
 */
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class SendEvent : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        string name = arguments.GetValueOrThrowException("Name");
        string? message = arguments.GetValue("Message");
        int code = arguments.GetValue("Code", -1);

        runtime.SendEvent(new RuntimeEvent(name, message, code));
        return new CommandResult();
    }
}

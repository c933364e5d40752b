/*
 * Parses each text request into arguments, looks up the named command and replies with a JSON
 * result that carries the request's Id. Only one sequential command may run at a time: the command
 * and its progress object are kept in shared fields until HandleDone clears them. Commands in the
 * parallel list can run beside it. AbortProgress is handled before the lookup. Replies are logged
 * with long messages and stack traces shortened, but are sent to the client in full.
 */
using NLog;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using Logger = NLog.Logger;

namespace Jallavia.Breeze.Runtime.Tcp;

public class CommandTcpServer : TcpServer<string>
{
    /// <summary>
    /// Commands named here pass the one-at-a-time check and never take the current-command slot, so
    /// they can run while a sequential command is busy.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedParallelCommands = new[]
    {
        "Stop",
        "GetStatus",
        "AbortProgress",
        "GetProperty",
        "GetMotorProperty",
        "GetCameraProperty"
    };

    private Runtime _runtime;

    private readonly CommandHandler _commandHandler;
    private IBreezeProgress? _progress;
    /// <summary>
    /// Set while a sequential command runs, including a delayed one until its callback fires; null
    /// means no sequential command is active.
    /// </summary>
    private Command? _currentCommand;

    public CommandTcpServer(Runtime runtime, int port)
        : base("Command", port, false, maxElementsInSendQueue: 1000000)
    {
        _runtime = runtime;

        Logger = LogManager.GetCurrentClassLogger();
        _commandHandler = new CommandHandler();
    }

    protected sealed override Logger Logger { get; }

    protected override AbstractConnectedClient<string> CreateClient(IMovedDisposable<System.Net.Sockets.TcpClient> tcpClient)
    {
        return new ConnectedClient(tcpClient);
    }

    protected override void HandleRequest(string request, AbstractConnectedClient<string> connectedClient)
    {
        try
        {
            // Declared outside the inner try so the error reply can still carry the Id; it stays
            // "-1" if parsing failed before the Id was read.
            var id = "-1"; // for log purpose
            // Tells the catch whether this request holds the current-command slot, so a failing
            // parallel command leaves a running sequential command's state alone.
            var isCurrent = false;
            try
            {
                var commandArgs =
                    new CommandArgs(request, connectedClient, _runtime.OnError, new EventBreezeProgress(_runtime));

                var shouldLog = commandArgs.GetValueBool("Log", true);
                id = commandArgs.GetValueOrThrowException("Id");
                LogToDebugOrTrace(request, id, shouldLog);

                var commandName = commandArgs.GetValueOrThrowException("Command");

                // Handled even while a sequential command is busy: it aborts the stored progress
                // and, unless the current command is Scan, sets the reference state to Idle.
                if (commandName.Equals("AbortProgress"))
                {
                    Logger.Info($"Abort request received, current command: {_currentCommand?.Name}");

                    _progress?.Abort();

                    if (_currentCommand != null && _currentCommand.Name != "Scan")
                        _runtime.ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle;

                    SendReply(id, new CommandResult(log: true), connectedClient);
                    return;
                }

                var command = _commandHandler.GetCommand(commandName);
                if (command == null)
                {
                    var message = $"Command {commandName} not found";
                    Logger.Error(message);


                    var commandResult = new CommandResult(new CodedMessage(CodedMessage.GeneralCommandError, message), null);
                    SendReply(id, commandResult, connectedClient);
                    return;
                }

                var isParallel = AllowedParallelCommands.Contains(commandName);

                // A second sequential command is rejected with an error reply, not queued.
                if (_currentCommand != null && !isParallel)
                {
                    var message = $"Sequential command executed in parallel - currentCommand:{_currentCommand.Name} nextCommand:{commandName}";
                    Logger.Error(message);

                    SendReply(id,
                        new CommandResult(new CodedMessage(CodedMessage.GeneralCommandError, message), null),
                        connectedClient);

                    return;
                }

                if (!isParallel)
                {
                    _progress = commandArgs.ProgressManager;
                    _currentCommand = command;
                    isCurrent = true;
                }

                // A delayed command replies through the callback when it finishes, so
                // _currentCommand stays set after this method returns; "Delayed" defaults to true.
                if (command is CommandDelayedResult delayedResult && commandArgs.GetValue("Delayed", true))
                {
                    delayedResult.Execute(commandArgs, _runtime,
                        commandResult => HandleDone(id, commandResult, shouldLog, connectedClient, !isParallel));
                }
                else
                {
                    HandleDone(id, command.Execute(commandArgs, _runtime), shouldLog, connectedClient, !isParallel);
                }
            }
            catch (Exception e)
            {
                try
                {
                    var runtimeEvent = new RuntimeEvent(e);
                    Logger.Error(runtimeEvent);

                    var commandResult = new CommandResult(runtimeEvent);
                    // Error replies are logged even when the request asked for no logging.
                    HandleDone(id, commandResult, true, connectedClient, isCurrent);
                }
                catch
                {
                    // ignored
                }
            }
        }
        catch (Exception e)
        {
            Logger.Error(e);
        }
    }

    /// <summary>
    /// Pass true only when a sequential command completes, which frees the slot for the next one.
    /// </summary>
    private void HandleDone(string id, CommandResult result, bool shouldLog, AbstractConnectedClient<string> connectedClient, bool resetProgressManager = true)
    {
        if (resetProgressManager)
        {
            _currentCommand = null;
            _progress = null;
        }

        // A reply is logged only if both the result and the request allow it.
        result.Log = result.Log && shouldLog;

        SendReply(id, result, connectedClient);
    }

    private void SendReply(string id, CommandResult result, AbstractConnectedClient<string> connectedClient)
    {
        result.Id = id;
        // Built before any cropping below, so the client always gets the full message and stack
        // trace.
        var reply = result.ToJsonString(indent: false);

        if (result.Log)
        {
            var messageLength = result.Message?.Length ?? 0;
            if (messageLength < 1000 && string.IsNullOrEmpty(result.StackTrace))
            {
                Logger.Trace(reply);
            }
            else
            {
                var message = result.Message;
                var stackTrace = result.StackTrace;

                // For example, a 1500-char message is logged as its first 100 chars plus "...
                // [1400 chars cropped]"; a message of exactly 1000 chars reaches this branch but
                // is not cropped.
                if (messageLength > 1000)
                {
                    // avoid logging of large messages that are not needed. The message is sent in full to the client.
                    result.Message = $"{message![..100]}... [{messageLength - 100} chars cropped]";
                }

                result.StackTrace = string.IsNullOrEmpty(stackTrace) ? null : "STACK NOT LOGGED";
                Logger.Trace(result.ToJsonString(indent: false));

                // The saved values are put back so the result is left unchanged after logging.
                result.Message = message;
                result.StackTrace = stackTrace;
            }
        }

        SendData(reply, connectedClient);
    }

    private void LogToDebugOrTrace(string request, string id, bool shouldLog)
    {
        if (shouldLog)
        {
            // The Id is stripped from the second argument, so requests that differ only by Id pass
            // the same value.
            Logger.DebugDebounced(request, request.Replace(id, ""));
            return;
        }

        // Requests that ask for no logging reach the trace log only when they are under 10000
        // chars.
        if (request.Length < 10000)
            Logger.TraceDebounced(request, request.Replace(id, ""));
    }
}

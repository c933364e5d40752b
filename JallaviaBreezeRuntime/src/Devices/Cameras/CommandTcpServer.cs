/*
 * Turns text requests from TCP clients into command runs and sends each client a JSON
 * CommandResult that carries the request's Id. For each request it builds CommandArgs, reads the
 * Command and Id values, looks up the command and runs it, or handles AbortProgress inline. Only
 * one sequential command is tracked at a time, through _currentCommand and _progress. Commands in
 * _allowedParallelCommands bypass that tracking. Delayed commands reply later through a callback,
 * so the tracked command stays set until that callback reaches HandleDone. Exceptions become an
 * error reply, and the reply's Id is "-1" if the Id was never read.
 */
using System.Net.Sockets;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Runtime.RemoteAccess;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Devices.Cameras
{
    public class CommandTcpServer : TcpServer<string>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly CommandHandler _commandHandler;
        private readonly Runtime _runtime;
        /// <summary>
        /// Progress of the tracked sequential command; AbortProgress aborts it and HandleDone
        /// clears it.
        /// </summary>
        private IBreezeProgress _progress;
        /// <summary>
        /// Non-null while a sequential command runs; any other non-parallel request is rejected
        /// until HandleDone clears it.
        /// </summary>
        private Command? _currentCommand;

        /// <summary>
        /// These names pass the sequential check below; AbortProgress is listed but is answered
        /// before that check.
        /// </summary>
        public static readonly IReadOnlyList<string> _allowedParallelCommands = new List<string>
        {
            "Stop",
            "GetStatus",
            "AbortProgress",
            "GetProperty",
            "GetMotorProperty",
            "GetCameraProperty",
        };

        public CommandTcpServer(Runtime runtime, int port = 2000)
            : base("Command", port)
        {
            _commandHandler = new CommandHandler();
            _runtime = runtime;
        }

        protected override AbstractConnectedClient<string> CreateClient(TcpClient tcpClient)
        {
            return new ConnectedClient(tcpClient);
        }

        public override void HandleRequest(string request, AbstractConnectedClient<string> connectedClient)
        {
            try
            {
                // Stays "-1" if CommandArgs or the Id lookup throws, so the error reply still has
                // an Id.
                var id = "-1";
                try
                {
                    // Each request gets its own progress object; it only becomes _progress if the
                    // command turns out to be sequential.
                    var args = new CommandArgs(request, connectedClient, _runtime.OnError,
                        new EventBreezeProgress(_runtime));
                    // Log defaults to true; false demotes logging of this request and its reply to
                    // Trace.
                    var shouldLog = args.GetValueBool("Log", true);
                    LogToDebugOrTrace(request, shouldLog);


                    var commandName = args.GetValueOrThrowException("Command");
                    id = args.GetValueOrThrowException("Id");

                    // Handled before lookup and tracking, so it works while a command is tracked;
                    // _currentCommand is left set until the aborted command's own HandleDone runs.
                    if (commandName.Equals("AbortProgress"))
                    {
                        Logger.Info("Aborted");
                        _progress?.Abort();
                        _runtime.ReferenceHandler.State = ReferenceHandler.RuntimeState.Idle;
                        var result = new CommandResult((string?)null, true);
                        SendReply(id, result, connectedClient);
                        return;
                    }

                    // ReSharper disable once SuggestVarOrType_Elsewhere
                    var command = _commandHandler.GetCommand(commandName);

                    if (command == null)
                    {
                        var errorMessage = $"Command {commandName} not found";
                        Logger.Error(errorMessage);
                        var result = new CommandResult(new CodedMessage(CodedMessage.GeneralCommandError, errorMessage));
                        SendReply(id, result, connectedClient);
                        return;
                    }

                    // A request is treated as parallel only when its command is in the allowed
                    // list; any other command is rejected below while one is already tracked.
                    var isParallel = _allowedParallelCommands.Contains(commandName);

                    // Example: while a sequential command is tracked, "GetStatus" passes, but a
                    // second non-listed command gets an error naming both commands.
                    if (_currentCommand != null && !isParallel)
                    {
                        var error = $"Sequential command executed in parallel - currentCommand:{_currentCommand.Name} nextCommand:{commandName}";
                        Logger.Error(error);
                        var result = new CommandResult(new CodedMessage(CodedMessage.GeneralCommandError, error));
                        SendReply(id, result, connectedClient);
                        return;
                    }

                    // Parallel commands never become tracked, and their HandleDone call passes
                    // false so they cannot clear a sequential command's tracking.
                    if (!isParallel)
                    {
                        _progress = args.ProgressManager;
                        _currentCommand = command;
                    }

                    // ReSharper disable once SuggestVarOrType_Elsewhere
                    if (command is CommandDelayedResult delayedCommand && args.GetValue("Delayed", true))
                        // ReSharper disable once AccessToModifiedClosure
                        delayedCommand.Execute(args, _runtime,
                            commandResult => { HandleDone(id, commandResult, shouldLog, connectedClient, !isParallel); });
                    else
                        HandleDone(id, command.Execute(args, _runtime), shouldLog, connectedClient, !isParallel);
                }
                catch (Exception exception)
                {
                    try
                    {
                        // The failure is sent back as a result with logging forced on, and the
                        // default reset argument clears any tracked command.
                        var runtimeEvent = new RuntimeEvent(exception);
                        Logger.Error(runtimeEvent);
                        var coded = new CommandResult(runtimeEvent);
                        HandleDone(id, coded, true, connectedClient);
                    }
                    catch
                    {
                        //ignored
                    }
                }
            }
            catch (Exception e)
            {
                // Only logs; no reply reaches the client from here.
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Ends tracking for sequential commands, then replies.
        /// </summary>
        private void HandleDone(string id, CommandResult result, bool shouldLog,
            AbstractConnectedClient<string> connectedClient, bool resetProgressManager = true)
        {
            if (resetProgressManager)
            {
                _currentCommand = null;
                _progress = null;
            }

            // The reply is logged at Debug only if both the result and the request's Log flag
            // allow it.
            result.Log &= shouldLog;
            SendReply(id, result, connectedClient);
        }

        public void SendReply(string id, CommandResult result, AbstractConnectedClient<string> connectedClient)
        {
            // Stamping the request's Id lets the client match replies to requests.
            result.Id = id;
            var jsonString = result.ToJson();
            LogToDebugOrTrace(jsonString, result.Log);
            SendData(jsonString, connectedClient);
        }

        private static void LogToDebugOrTrace(string request, bool shouldLog)
        {
            if (shouldLog)
                Logger.Debug(request);
            else
                Logger.Trace(request);
        }
    }
}

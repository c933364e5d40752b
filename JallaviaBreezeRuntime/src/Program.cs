/*
 * Entry point of the runtime process. It reads slash-prefixed command-line switches, builds the
 * workspace and the Runtime, starts it, and writes the pid file. When run as a service with a
 * configuration, it also loads a workflow and runs its commands. It then waits for shutdown and
 * disposes the runtime. Every path, successful or failing, ends in Environment.Exit with an exit
 * code chosen by the catch blocks. The static _runtime field is the shared state that the service
 * setup and migration helpers rely on.
 */
using System.Diagnostics;
using System.Security.Principal;
using NLog;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime.Config;
using Jallavia.Breeze.Runtime.Devices.Cameras;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Breeze.Runtime.Util;
using Jallavia.Breeze.Runtime.Workspace;
using Jallavia.Breeze.Runtime.Workspace.Settings;
using Jallavia.BreezeDevice.Util;
using Jallavia.Hardware.Device;
using EventServerOptions = Jallavia.Breeze.Runtime.RemoteAccess.EventServerOptions;

namespace Jallavia.Breeze.Runtime;

public static class Program
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Values set by the "/product:" switch through EnumUtil.ToEnum. Any name that does not match
    /// falls back to Unknown.
    /// </summary>
    public enum SourceProductEnum
    {
        Breeze = 2,
        BreezeClient = 3,
        BreezeRuntimeDemo = 4,
        Unknown = 5,
        BreezeRuntime = 6,
        SpectralViewer = 7,
    }

    /// <summary>
    /// Static so the helper methods can reach the instance created in Main. It is null until Main
    /// builds it.
    /// </summary>
    private static Runtime? _runtime;

    [STAThread]
    public static async Task Main(string[] args)
        => await Main(args, CancellationToken.None);

    [STAThread]
    public static async Task Main(string[] args, CancellationToken pCancellationToken)
    {
        var version = BreezeRuntimeUtil.GetVersionStr();
        var isService = args.Contains("/SERVICE");
        CancellationToken cancellationToken;
        CancellationTokenSource? cancellationTokenSource = null;
        // An external token is used as is. Otherwise a local source is created, and that source is
        // also handed to the Runtime (null in the external case).
        if (pCancellationToken != CancellationToken.None)
        {
            cancellationToken = pCancellationToken;
        }
        else
        {
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
        }

        if (!isService)
        {
            Console.Title = $"Breeze Runtime {version}";
        }

        Logger.Info($"Starting Breeze Runtime" + (isService ? " as a Service" : "") + "...");

        int exitCode = 0;

        try
        {
            var computeMode = false;
            bool? useFileWatcher = true;
            string? workspacePath = null;
            string? computeModeHost = null;
            int? computeModePort = null;
            var pingTimeDelaySec = 0;
            SourceProductEnum sourceProduct = SourceProductEnum.Unknown;
            var argList = args.ToList();

            var test = argList.FirstOrDefault(a => a.StartsWith("/TEST"));
            // The test name is the text after the last colon, e.g. "/TEST:foo" runs "foo". The
            // return still passes through finally, which exits with code 0 while _runtime is null.
            if (test != null)
            {
                Logger.Info("Running test: " + test.Split(':').Last());
                TestBreezeProperties.TestBreeze(test.Split(':').Last());
                return;
            }

            // Matches any argument starting with "/e" or "/E". The text from index 3 is split on
            // colons, e.g. "/e:localhost:5000" gives host "localhost" and port 5000. A bare "/e"
            // turns on compute mode with no host or port. A non-numeric port throws and ends with
            // exit code 255.
            var editMode = argList.FirstOrDefault(a => a is ['/', 'e' or 'E', ..]);
            if (editMode != null)
            {
                computeMode = true;
                if (editMode.Length > 2)
                {
                    var comp = editMode[3..].Split(':');
                    computeModeHost = comp[0];
                    if (comp.Length == 2)
                    {
                        var port = int.Parse(comp[1]);
                        computeModePort = port;
                    }
                }
            }

            var workspaceArg = argList.FirstOrDefault(a => a is ['/', 'w' or 'W', ..]);
            if (workspaceArg is { Length: > 2 })
            {
                // No split here, so colons in the value survive, e.g. "/w:C:\data" gives
                // "C:\data".
                workspacePath = workspaceArg[3..];
            }

            var threadArg = argList.FirstOrDefault(a => a is ['/', 't' or 'T', ..]);
            if (threadArg is { Length: > 2 })
            {
                // "/t:4" sets the predictor's default thread count to 4.
                RtFramePredictor.DefaultThreadCount = int.Parse(threadArg[3..]);
            }

            var logLevelArg = argList.FirstOrDefault(a => a.StartsWith("/logLevel:", StringComparison.OrdinalIgnoreCase));
            if (logLevelArg is { Length: > 2 })
            {
                // Example: "/logLevel:Debug" enables Debug through Fatal on every existing rule.
                // Messages logged before this point used the original configuration.
                var newLevel = LogLevel.FromString(logLevelArg["/logLevel:".Length..]);
                Logger.Info("Reconfiguring log level to: " + newLevel);
                var configs = LogManager.Configuration?.LoggingRules;
                if (configs != null)
                {
                    foreach (var config in configs)
                        config.EnableLoggingForLevels(newLevel, LogLevel.Fatal);
                }

                // Needed so that loggers already created, including the static Logger fields, pick
                // up the changed rules.
                LogManager.ReconfigExistingLoggers();
            }

            var fileWatcherArg = argList.FirstOrDefault(a => a is ['/', 'f' or 'F', ..]);
            if (fileWatcherArg is { Length: > 2 })
            {
                // bool.Parse accepts only "true" or "false" in any case. Anything else throws and
                // ends with exit code 255.
                useFileWatcher = bool.Parse(fileWatcherArg[3..]);
            }

            var session = argList.FirstOrDefault(a => a is ['/', 's' or 'S', ':', ..]);
            if (session is { Length: > 2 })
            {
                var sessionString = session[3..];
                Logger.Debug($"Session: {sessionString}");
            }

            var product = argList.FirstOrDefault(a => a.StartsWith("/product") || a.StartsWith("/Product"));
            if (product is { Length: > 2 })
            {
                // Index 9 skips "/product:", e.g. "/product:BreezeClient" yields BreezeClient. An
                // unrecognised name stays Unknown and is not logged.
                sourceProduct = EnumUtil.ToEnum<SourceProductEnum>(product[9..], SourceProductEnum.Unknown);
                if (sourceProduct != SourceProductEnum.Unknown)
                {
                    Logger.Info($"Started by {sourceProduct}");
                }
            }
            else
            {
                Logger.Info("Starting Breeze Runtime Session");
            }

            var pingArg = argList.Find(a => a.StartsWith("/ping", StringComparison.OrdinalIgnoreCase));
            if (pingArg is not null)
            {
                // "/ping" alone gives 30 seconds, and "/ping:10" gives 10. The match is
                // case-insensitive.
                pingTimeDelaySec = pingArg.Contains(':') ? int.Parse(pingArg.Split(":").Last().Trim()) : 30;
                Logger.Info($"Sending ping every {pingTimeDelaySec} sec");
            }

            ThreadPool.GetMinThreads(out var minWorkerThreads, out var minClientIoThreads);

            // Raises the minimum worker threads to 8 when lower, and keeps the current minimum for
            // I/O threads.
            if (minWorkerThreads < 8)
            {
                ThreadPool.SetMinThreads(8, minClientIoThreads);
            }

            // The workspace uses the "/w" path when given, otherwise the default Jallavia
            // workspace path. The borrowed reference stays in use below for logging and service
            // setup after the owned instance is handed to the Runtime.
            using var ownedWorkspace = new OwnedDisposable<IWorkspace>(() => new DefaultWorkspace(workspacePath != null ? new WorkspacePath(workspacePath) : new JallaviaWorkspacePath(), useFileWatcher ?? true));
            var workspace = ownedWorkspace.Borrow();
            _runtime = new Runtime(ownedWorkspace.HandOver(), new EventServerOptions(computeMode, computeModeHost, computeModePort), CameraTypes.ProductionCameraTypes, null, null, pingTimeDelaySec, sourceProduct,cancellationTokenSource);
            _runtime.Start();
            // Created only after the runtime starts, so a failure earlier leaves no pid file. Its
            // using scope ends with the try block, so the file is cleaned up before the finally
            // disposes the runtime and exits.
            using var pidHandler = PidFileHandler.CreatePidFileHandler();

            if (!isService)
            {
                Logger.Info("Breeze Runtime started. Press Ctrl+C to exit");
            }

            Logger.Info("Version: " + version);
            Logger.Info($"Ports: Command {workspace!.RuntimeSettings.CommandPort}, " + 
                        $"Event {workspace.RuntimeSettings.EventPort}, " + 
                        $"Stream {workspace.RuntimeSettings.StreamPort}");
            Logger.Debug($".NET Runtime Version: {System.Environment.Version}");
            Logger.Debug($"ONNX Providers: {OnnxUtils.GetExecutionProvider(workspace.RuntimeSettings.UseHardwareAcceleration)}, " +
                         $"Hardware acceleration: {workspace.RuntimeSettings.UseHardwareAcceleration}");
            Logger.Debug("Runtime executable path: " + Process.GetCurrentProcess().MainModule?.FileName);

            var serviceConfiguration = ServiceConfigurationReader.ReadConfiguration(workspace.WsPath);
            // Service setup needs both the "/SERVICE" switch and a readable configuration in the
            // workspace folder. Either one alone does nothing.
            if (serviceConfiguration != null && isService)
                SetUpWindowsService(serviceConfiguration, workspace);

            // Main stays here until the shutdown wait completes, using the token chosen above.
            await ConsoleUtil.WaitForShutdownAsync(cancellationToken);

            Logger.Info("Terminating Breeze Runtime");
        }
        catch (WorkspaceInformationException ex)
        {
            Logger.Error(ex.Message);
            // Exit codes: 1 for workspace information errors, the coded message's code for coded
            // exceptions, and 255 for anything else.
            exitCode = 1;
        }
        catch (CodedException e)
        {
            Logger.CodedException(e);
            exitCode = e.CodedMessage.Code;
        }
        catch (Exception e)
        {
            Logger.Error(e);
            exitCode = 255;
        }
        finally
        {
            _runtime?.Dispose();
            // Environment.Exit ends the process even on success, so the runtime must be disposed
            // first, and the returned Task never completes normally for a caller.
            Environment.Exit(exitCode);
        }
    }

    private static void SetUpWindowsService(ConfigurationData serviceConfiguration, IWorkspace workspace)
    {
        Logger.Info("Running service as AD user: " + (OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName));
        Logger.Info("Loading service workflow and commands from file: " + serviceConfiguration.ConfigurationFilePath);

        // A workflow matches on either its name or its id. When none matches, the exception
        // reaches Main's general catch and the exit code is 255.
        var workflow = workspace.GetWorkflows(false).Find(w => w.EntryData.Name == serviceConfiguration.Workflow.Name || w.EntryData.Uid == serviceConfiguration.Workflow.Id) ??
                        throw new FileNotFoundException("Could not find workflow with name:" + serviceConfiguration.Workflow.Name + " id:" + serviceConfiguration.Workflow.Id);

        // Order matters: the camera is initialised and the workflow loaded before any configured
        // command runs.
        _runtime.InitializeCamera(new CommandArgs());
        _runtime.LoadWorkflow(new WorkflowInfo.LoadWorkflowCommandWithSource { WorkflowId = workflow.EntryData.Uid }, BreezeProgressImpl.CreateEmpty());

        // Commands run in the configured order. Unsupported ones are logged and skipped without
        // stopping the rest.
        foreach (var cmd in serviceConfiguration.Workflow.Commands)
        {
            Logger.Info("Executing service command: " + cmd);
            switch (cmd)
            {
                case Command.TakeDarkReference:
                    _runtime.TakeDarkReference(null, null);
                    break;
                case Command.TakeWhiteReference:
                    _runtime.TakeWhiteReference(null, null);
                    break;
                case Command.StartPredict:
                    _runtime.StartPredict(_runtime.BroadcastPredictionLines,
                        _runtime.BroadcastPredictionObject);
                    break;
                default:
                    Logger.Warn("Unsupported command: " + cmd);
                    break;
            }
        }
    }

    private static void Migrate()
    {
        Logger.Debug("Asserting if any migration actions will be taken..");
        var sw = Stopwatch.StartNew();
        // Requires _runtime to be set. Every "measurement.xml" under the workspace, in any
        // subfolder, is converted, and the total time is logged at Debug level.
        var r = Directory.GetFiles(_runtime!.WorkspacePath, "measurement.xml", SearchOption.AllDirectories);
        foreach (var measurementSettingsXmlPath in r)
        {
            SettingsMigrate.MigrateXmlToProto(measurementSettingsXmlPath, null);
        }
        sw.Stop();
        Logger.Debug($"Migration done in {sw.Elapsed.TotalSeconds:n}s");
    }
}

using System.Runtime.InteropServices;
using NLog;

namespace Jallavia.BreezeDevice.Util;

public static class ConsoleUtil
{
    /// <summary>
    /// Returns when the token is cancelled or the process gets Ctrl+C or SIGTERM. The signal does
    /// not end the process itself, so the caller can shut down in order.
    /// </summary>
    public static async Task WaitForShutdownAsync(CancellationToken cancellationToken)
    {
        var shutdown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            shutdown.TrySetResult();
        }

        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
        await using var cancelled = cancellationToken.Register(() => shutdown.TrySetResult());
        await shutdown.Task;
    }

    /// <summary>
    /// For failures that leave the process half stopped: logs, flushes the log and ends the process
    /// with exit code 255.
    /// </summary>
    public static void ExitWithFatalException(Logger logger, Exception exception, string context)
    {
        logger.Fatal(exception, $"Fatal error in {context}, exiting");
        LogManager.Flush();
        Environment.Exit(255);
    }
}

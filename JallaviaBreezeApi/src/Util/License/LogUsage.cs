/*
 * Reports a product startup to the license server over a SignalR hub. Connecting and invoking each
 * get a 5-second limit, and any failure is logged as a warning rather than thrown. The startup
 * record combines the current registration info, a platform code and the assembly version.
 * UpdateLicense works on an already open connection: it requests license text, writes it to the
 * license file and re-verifies it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using NLog;
using Jallavia.Breeze.Client.Core;

namespace Jallavia.Breeze.Api.Util.License;

public static class LogUsage
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    public const string ServerUrl = "https://license.example";

    public static async Task StartSession()
    {
        try
        {
            var curRegInfo = RtRegisterKeyManager.CurRegInfo;

            var connection = new HubConnectionBuilder()
                .WithUrl($"{ServerUrl}/hubs/loggingHub")
                .Build();

            // If the limit expires, an OperationCanceledException is raised and logged as
            // "Timeout" below.
            await connection.StartAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);

            // Arguments are positional and must follow the StartupData field order; the product
            // and platform enums are sent as integers.
            var startupData = new StartupData(curRegInfo.Id, curRegInfo.Lid, (int) ProductType.Api,
                GetCurrentOs(), curRegInfo.SerialUac,
                GetVersionStr(), curRegInfo.Timestamp);

            await connection.InvokeAsync("LogProductStartup", startupData,
                new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        }
        catch (OperationCanceledException e)
        {
            // This handler must stay above the general Exception handler, which C# would otherwise
            // reject as unreachable.
            Logger.Warn("Timeout");
        }
        catch (Exception e)
        {
            Logger.Warn("Failed to create remote session");
        }
    }

    private static async Task UpdateLicense(HubConnection connection, RtRegInfo curRegInfo)
    {
        string? token = null;
        // A passive claim token is sent only when Lid is 0 or the registration is archived or
        // unbound; otherwise null goes to the hub.
        if ((curRegInfo.Lid == 0) || curRegInfo.IsArchived || curRegInfo.IsUnbound)
        {
            token = TokenHelper.GetPassiveClaimToken(curRegInfo);
        }

        var retInfo = await connection.InvokeAsync<string>("LicenseUpdate", token,
            new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);

        // A null or empty reply means nothing to update, so the existing license file is left
        // untouched.
        if (string.IsNullOrEmpty(retInfo))
        {
            return;
        }

        // Error replies are logged and never written to the license file.
        if (retInfo.StartsWith("Error:"))
        {
            Logger.Error(retInfo);
            return;
        }

        await File.WriteAllTextAsync(BreezePaths.LicenseFilePath, retInfo);

        // A fresh manager re-parses and verifies the file that was just written.
        var keyManager = new RtRegisterKeyManager();
        keyManager.ParseRegAndVerifyInfoFile();
    }

    private static string GetVersionStr()
    {
        var version = System.Reflection.Assembly.GetAssembly(typeof(LogUsage))?.GetName().Version ?? new Version();
        return $"{version.Major}.{version.Minor}.{version.Build}.Build-{version.Revision}";
    }

    private static int GetCurrentOs()
    {
        string result;
        OperatingSystemType myResult;

        result = System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        // Substrings are tested in order, and the first match wins.
        if (result.Contains("Windows"))
        {
            myResult = OperatingSystemType.Windows;
        }
        else if (result.Contains("Darwin"))
        {
            myResult = OperatingSystemType.Mac;
        }
        else if (result.Contains("Linux"))
        {
            // Any Linux architecture other than x64, x86 included, is reported as LinuxArm.
            if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != 
                System.Runtime.InteropServices.Architecture.X64)
            {
                myResult = OperatingSystemType.LinuxArm;
            }
            else
            {
                myResult = OperatingSystemType.Linux;
            }
            
        }
        else
        {
            myResult = OperatingSystemType.Unknown;
        }

        return (int) myResult;
    }

    private enum OperatingSystemType
    {
        /// <summary>
        /// Numbering starts at 1, so Mac is 2, Linux 3, LinuxArm 4 and Unknown 5. These integers
        /// are what the server receives.
        /// </summary>
        Windows = 1,
        Mac,
        Linux,
        LinuxArm,
        Unknown
    }

    private record StartupData(int UserId, int LicenseId, int Product, int Platform, string Uac, string Version,
        long Timestamp);
}

/*
 * Controls a sample mover over HTTP by posting JSON commands to a single URI, with camel-case
 * names and null fields left out. The JSON reply's status then decides success. Move sends "move"
 * with a speed and a target for drive modes below Scan, and "start" for Scan. Stop runs the base
 * Stop and then posts "stop" with a ten-second limit. Initialize must run first because it creates
 * the client and reads the URI from "Host".
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using NLog;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using CommandArgs = Jallavia.Hardware.Device.CommandArgs;

namespace Jallavia.Hardware.Jallavia;

public class GenericHttpSampleMover : MotorDriver
{
    private readonly JsonSerializerOptions _options = new()
        { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private HttpClient _client;
    private Uri _uri;

    public override void Move(float location, MotorDriveMode driveMode, MotorDirection direction, float speed, Time timeout)
    {
        switch (driveMode)
        {
            // This relational pattern compares the enum's underlying values, so every mode ordered
            // before Scan counts as a positioned move.
            case < MotorDriveMode.Scan:
                if (!SendCommand("move", timeout, speed, location))
                {
                    throw new Exception("Could not move to " + location);
                }
                break;
            case MotorDriveMode.Scan:
                // IsRunning records whether the start command succeeded.
                IsRunning = SendCommand("start", timeout, speed);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(driveMode), driveMode, null);
        }
    }

    public override bool Stop(bool stopDemo = true)
    {
        base.Stop();
        return SendCommand("stop", Time.TenSeconds);
    }

    private bool SendCommand(string command, Time timeout, float? speed = null, float? destinationPosition = null)
    {
        var responseMessageTask =
            _client.PostAsync(_uri, SerializeContent(new(command, speed, destinationPosition)));
        // Wait blocks the caller; on timeout it returns false, but the request itself is left
        // running.
        if (!responseMessageTask.Wait(timeout.TimeSpan))
        {
            Logger.Error("Timeout on {}", command);
            return false;
        }
        // A non-success HTTP status throws instead of returning false.
        responseMessageTask.Result.EnsureSuccessStatusCode();
        var response = JsonSerializer.Deserialize<CommandResult>(responseMessageTask.Result.Content.ReadAsStringAsync().Result, _options);
        if (response.IsError)
        {
            Logger.Error("Error on {}: {}", command, response.Message);
            return false;
        }

        return true;
    }

    private StringContent SerializeContent(CommandData data)
    {
        var json = JsonSerializer.Serialize(data, _options);
        return new StringContent(json, System.Text.Encoding.UTF8, "application/json");
    }

    public override void Initialize(CommandArgs arguments)
    {
        IsRunning = false;
        _client = new HttpClient();
        _uri = new Uri(arguments.GetValueOrThrowException("Host"));
    }

    public override void Dispose()
    {
        _client?.Dispose();
    }

    private record CommandData(string Command, float? Speed = null, float? DestinationPosition = null);
    private record CommandResult(string Status, string Message, string Id)
    {
        /// <summary>
        /// Only the exact status "error" counts as a failure; any other status, including null, is
        /// success.
        /// </summary>
        public bool IsError => Status == "error";
    }
}

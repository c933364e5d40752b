/*
 * Holds the outcome of a remote command and serialises it to JSON with Newtonsoft. One constructor
 * builds a success with an optional output text, and two build failures from a CodedMessage or a
 * RuntimeEvent.
 */
using Newtonsoft.Json;
using Jallavia.Breeze.Api.ErrorHandling;

namespace Jallavia.Breeze.Runtime.RemoteAccess;

public class CommandResult
{
    /// <param name="cacheable">Whether a client may reuse the result for a repeated command; the
    /// server itself keeps no cache.</param>
    public CommandResult(string output = null, bool log = true, bool cacheable = false)
    {
        Success = true;
        Message = output;
        Log = log;
    }

    public CommandResult(CodedMessage codedMessage, string stackTrace = null)
    {
        Success = false;
        Message = codedMessage.Message;
        Error = codedMessage.Name;
        Code = codedMessage.Code;
        StackTrace = stackTrace;
    }

    public CommandResult(RuntimeEvent runtimeEvent)
    {
        Success = false;
        Message = runtimeEvent.Message;
        // For an event named "Error" the specific error name is reported; any other event reports
        // its own event name as the error.
        Error = runtimeEvent.Event == "Error" ? runtimeEvent.Error : runtimeEvent.Event;
        Code = runtimeEvent.Code;
        StackTrace = runtimeEvent.StackTrace;
    }

    /// <summary>
    /// Id has no null-handling attribute, so it is written to JSON even when the caller never set
    /// it.
    /// </summary>
    public string Id { get; set; }
    /// <summary>
    /// Log only tells the local side whether to log the result and is never sent to the client.
    /// </summary>
    [JsonIgnore]
    public bool Log { get; set; } = true;
    public bool Success { get; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string Message { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string Error { get; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? Code { get; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string StackTrace { get; set; }

    public string ToJsonString(bool indent = false)
    {
        // Output is compact on one line unless indent is true; null Message, Error, Code and
        // StackTrace are left out of the JSON.
        return JsonConvert.SerializeObject(this, indent ? Formatting.Indented : Formatting.None);
    }
}

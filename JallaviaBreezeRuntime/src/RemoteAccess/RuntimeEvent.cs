using Jallavia.Breeze.Api.ErrorHandling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Runtime.RemoteAccess
{
  public class RuntimeEvent
  {
    #region Constructors

    public RuntimeEvent(string @event, string error, string message, int? code, string stackTrace)
    {
      Event = @event;
      Error = error;
      Message = message;
      Code = code;
      StackTrace = stackTrace;
    }

    /// <summary>
    /// Error and StackTrace stay null, so DefaultOptions leaves them out of the JSON.
    /// </summary>
    public RuntimeEvent(string @event, string message, int code) : this(@event, null, message, code, null)
    {
    }

    public RuntimeEvent(CodedMessage codedMessage) : this(codedMessage.Name, codedMessage.Message, codedMessage.Code)
    {
    }

    public RuntimeEvent()
    {
    }

    public RuntimeEvent(Exception exception)
    {
      // Extract the innermost for CodedExceptions and BreezeLicenseException
      var innermostException = GetInnermostException(exception);

      CodedMessage codedMessage;
      // Only the innermost exception is checked for a CodedException. The license check below
      // tests the outer exception, but its text still comes from the innermost one.
      if (innermostException is CodedException codedException)
      {
        codedMessage = codedException.CodedMessage;
        Event = codedException.Type.ToString();
      }
      else if (exception is Api.Util.License.BreezeLicense.LicenseException)
      {
        codedMessage = new CodedMessage(CodedMessage.InvalidLicense, innermostException.Message);
        Event = ErrorEventName;
      }
      else
      {
        codedMessage = new CodedMessage(CodedMessage.UnknownError, innermostException.Message);
        Event = ErrorEventName;
      }

      Error = codedMessage.Name;
      Message = codedMessage.Message;
      Code = codedMessage.Code;

      // A single-inner AggregateException falls to the else branch and ships its full ToString().
      // Only two or more inners get the grouped summary.
      if (exception is AggregateException agg && agg.InnerExceptions is { Count: > 1 })
      {
        var (summary, details) = BuildAggregateSummary(agg, maxDistinct: 6, maxLines: 12);

        // The summary is added after the coded message with " | ", so clients still see the coded
        // text first.
        if (!string.IsNullOrWhiteSpace(summary))
          Message = Message + " | " + summary;

        // ship details in StackTrace, avoids huge console spam while preserving diagnosis
        StackTrace = details;
      }
      else
      {
        StackTrace = exception.ToString();
      }

    }

    private static (string Summary, string Details) BuildAggregateSummary(AggregateException agg, int maxDistinct, int maxLines)
    {
      var flat = agg.Flatten();
      var inners = flat.InnerExceptions;

      // Flatten unwraps nested aggregates, so the count here is of leaf exceptions, not of direct
      // inners.
      if (inners.Count == 0)
        return ("AggregateException with 0 inners.", TrimLines(agg.ToString(), maxLines));

      // de-dupe by type, message and trimmed stack
      var groups =
        inners
          .GroupBy(ex =>
          {
            var t = ex.GetType().FullName ?? ex.GetType().Name;
            var m = ex.Message;
            var stack = TrimLines(ex.StackTrace, maxLines);
            return $"{t}|{m}|{stack}";
          })
          .Select(g =>
          {
            var first = g.First();
            return new
            {
              Count = g.Count(),
              Type = first.GetType().FullName ?? first.GetType().Name,
              Message = first.Message,
              Stack = TrimLines(first.StackTrace, maxLines)
            };
          })
          .OrderByDescending(g => g.Count)
          .ToArray();

      var distinctCount = groups.Length;

      // Summary: one line that is actually diagnostic
      // Example: "Aggregate(129 inners, 2 distinct) | [128x] ArgumentException: File contains no valid data | [1x] ArgumentException: Invalid header token"
      var sb = new System.Text.StringBuilder();
      sb.Append($"Aggregate({inners.Count} inners, {distinctCount} distinct)");

      // With 8 distinct groups and maxDistinct 6, the six most frequent are listed, followed by "
      // | ... +2 more".
      var take = Math.Min(maxDistinct, distinctCount);
      for (int i = 0; i < take; i++)
      {
        var g = groups[i];
        sb.Append($" | [{g.Count}x] {g.Type}: {g.Message}");
      }

      if (distinctCount > take)
        sb.Append($" | ... +{distinctCount - take} more");

      // Details: top groups that have a stack, with the stack (trimmed)
      var details = new System.Text.StringBuilder();
      for (int i = 0; i < take; i++)
      {
        var g = groups[i];
        if (!string.IsNullOrEmpty(g.Stack))
        {
          details.AppendLine($"[{g.Count}x] {g.Type}: {g.Message}");
          details.AppendLine(g.Stack);
        }
      }

      // If no shown group has a stack, details fall back to the aggregate's ToString(), cut to
      // maxLines. An exception that was never thrown, for example, has no StackTrace.
      return (sb.ToString(), details.Length > 0 ? details.ToString() : TrimLines(agg.ToString(), maxLines));
    }

    private static string TrimLines(string? s, int maxLines)
    {
      if (string.IsNullOrEmpty(s))
      {
        return string.Empty;
      }

      var lines = 0;
      var sb = new System.Text.StringBuilder();

      using var reader = new StringReader(s);
      // At most maxLines lines are kept, each ending with a newline. Null or empty input gives an
      // empty string.
      while (lines < maxLines)
      {
        var line = reader.ReadLine();
        if (line == null) break;

        sb.AppendLine(line);
        lines++;
      }

      return sb.ToString();
    }

    #endregion

    #region Properties

    public static readonly string PredictionObjectEventName = CodedMessage.PredictionObject.Name;

    public const string ErrorEventName = "Error";

    private static readonly JsonSerializerOptions DefaultOptions = new()
    {
      Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Hav this in mind wen making new events: server needs to check whether the event have been defined already on the client.
    /// If it haven't the client will crash.
    /// So be careful when using this JsonContext in any method that gets called before the user can start communicating with the server.
    /// </summary>
    private static readonly RuntimeEventJsonContext DefaultContext = new(DefaultOptions);

    private bool _shouldLog = true;

    /// <summary>
    /// Event that triggered the runtime event.
    /// </summary>
    [JsonPropertyOrder(-6)]
    public string Event { get; set; }

    /// <summary>
    /// A name or code (id) of an error in the coded messages. See <see cref="CodedMessage"/>.
    /// </summary>
    [JsonPropertyOrder(-5)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Error { get; set; }

    /// <summary>
    /// Probably the text that should be shown to the user.
    /// </summary>
    [JsonPropertyOrder(-4)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; set; }

    /// <summary>
    /// An additional numeric code, for example that from an undefined custom exception.
    /// </summary>
    [JsonPropertyOrder(-3)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Code { get; set; }

    /// <summary>
    /// Stack of callers.
    /// </summary>
    [JsonPropertyOrder(-2)]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StackTrace { get; set; }

    /// <summary>
    /// True if this is a progress event, false if not a progress event. RemoteAccess uses this to determine if a
    /// <see cref="MessageType.Data"/> is to be treated as a <see cref="MessageType.Request"/> or a <see cref="MessageType.Response"/>
    /// </summary>
    [JsonIgnore]
    public bool IsProgress => Code is >= 5000 and < 6000;

    /// <summary>
    /// True if this event should be logged; progress events are never logged
    /// </summary>
    [JsonIgnore]
    public bool ShouldLog
    {
      // Codes 5000 to 5999 are never logged, even if ShouldLog was initialised to true.
      get => _shouldLog && !IsProgress;
      init => _shouldLog = value;
    }

    #endregion

    #region Static methods

    public static Exception GetInnermostException(Exception exception)
    {
      // For an AggregateException, InnerException is only its first inner, so this follows one
      // chain and ignores the rest.
      while (exception.InnerException != null)
      {
        exception = exception.InnerException;
      }

      return exception;
    }

    #endregion

    #region Methods

    public string ToJson(bool indented = false)
    {
      if (indented)
      {
        // Indented output builds a fresh context on each call. The compact path reuses the shared
        // DefaultContext.
        var context = new RuntimeEventJsonContext(new JsonSerializerOptions(DefaultOptions) { WriteIndented = true });
        return JsonSerializer.Serialize(this, context.RuntimeEvent);
      }

      return JsonSerializer.Serialize(this, DefaultContext.RuntimeEvent);
    }

    public override string ToString()
    {
      // Empty Error or Message parts are skipped. StackTrace is appended whenever it is non-null,
      // even when it is empty.
      return $"{Event}{(!string.IsNullOrEmpty(Error) ? ": " + Error : "")}{(Code.HasValue ? $" ({Code})" : "")}{(!string.IsNullOrEmpty(Message) ? ": " + Message : "")}{(StackTrace != null ? ": " + StackTrace : "")}";
    }
  }

  #endregion

  /// <summary>
  /// Metadata required for source gen
  /// </summary>
  [JsonSerializable(typeof(RuntimeEvent))]
  public partial class RuntimeEventJsonContext : JsonSerializerContext;
}

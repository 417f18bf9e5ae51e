/*
 * Acts as a chat model for tests: each request is recorded, the last user message is parsed as a
 * JSON array of events, Finding turns them into a finding, and that finding returns as the
 * assistant's text in the reply shape of the requested path. Requests and Booked are appended
 * under a lock on Requests, so a test can read what was sent and which token counts were reported.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SecManager.Tests.Ai;

/// <summary>A model server on 127.0.0.1 that answers the Ollama (/api/chat) and Anthropic
/// (/v1/messages) shapes. Its finding is built from the events it is sent: their ids as evidence,
/// their messages as summary, a quarantine of each absolute path they name. Tokens are the sizes
/// of request and answer.</summary>
public sealed class LoopbackModel : IDisposable
{
    private readonly Loopback _server;
    /// <summary>
    /// The trailing slash is trimmed so callers can append "/api/chat" or "/v1/messages" directly.
    /// </summary>
    public string Url => _server.Url.TrimEnd('/');
    public List<(string Path, string Body, System.Collections.Specialized.NameValueCollection Headers)> Requests { get; } = [];
    public List<(int In, int Out)> Booked { get; } = [];
    /// <summary>Turns the received events into the finding; the default is described above.</summary>
    public Func<JsonArray, JsonObject> Finding { get; set; } = Default;
    public string StopReason { get; set; } = "end_turn";

    public LoopbackModel() => _server = new Loopback(Serve);

    /// <summary>
    /// Actions start with one notify, then one quarantine_file per distinct run from a slash to the
    /// next whitespace in any detail; a detail "ran /tmp/x twice, /tmp/x" yields just one
    /// quarantine.
    /// </summary>
    private static JsonObject Default(JsonArray events) => new()
    {
        ["title"] = $"{events.Count} verdächtige Ereignisse",
        ["category"] = "execution",
        ["severity"] = "high",
        ["confidence"] = 0.9,
        ["summary"] = string.Join("; ", events.Select(e => (string?)e!["message"])),
        ["evidence_ids"] = new JsonArray(events.Select(e => (JsonNode)(string)e!["id"]!).ToArray()),
        ["actions"] = new JsonArray(
            events.SelectMany(e => System.Text.RegularExpressions.Regex.Matches((string?)e!["detail"] ?? "", @"/\S+").Select(m => m.Value))
                .Distinct().Select(p => (JsonNode)new JsonObject { ["type"] = "quarantine_file", ["target"] = p, ["rationale"] = "in den Ereignissen genannt" })
                .Prepend(new JsonObject { ["type"] = "notify", ["target"] = "Benutzer", ["rationale"] = "Hinweis" }).ToArray()),
    };

    private void Serve(HttpListenerContext c)
    {
        var body = new StreamReader(c.Request.InputStream).ReadToEnd();
        lock (Requests) Requests.Add((c.Request.Url!.AbsolutePath, body, c.Request.Headers));
        var req = JsonNode.Parse(body)!;
        // Only the last user message counts, and Last throws if there is none.
        var user = req["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"]!;
        // Anthropic may send the content as text blocks.
        var userJson = user is JsonArray blocks ? string.Concat(blocks.Select(b => (string?)b!["text"])) : (string)user!;
        var finding = Finding(JsonNode.Parse(userJson)!.AsArray());
        var text = finding.ToJsonString();
        // Token counts are a quarter of the character lengths, rounded down: a 1000-character body
        // books 250 input tokens.
        var (tin, tout) = (body.Length / 4, text.Length / 4);
        lock (Requests) Booked.Add((tin, tout));
        // Any path other than /api/chat gets the Anthropic message shape, including StopReason.
        var answer = c.Request.Url.AbsolutePath == "/api/chat"
            ? new JsonObject { ["model"] = (string?)req["model"], ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
                               ["done"] = true, ["prompt_eval_count"] = tin, ["eval_count"] = tout }
            : new JsonObject { ["id"] = "msg_" + Requests.Count, ["type"] = "message", ["role"] = "assistant", ["model"] = (string?)req["model"],
                               ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                               ["stop_reason"] = StopReason, ["stop_sequence"] = null,
                               ["usage"] = new JsonObject { ["input_tokens"] = tin, ["output_tokens"] = tout } };
        var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        c.Response.ContentType = "application/json";
        // The length is the UTF-8 byte count, not the character count, since umlauts in the German
        // text take two bytes.
        c.Response.ContentLength64 = bytes.Length;
        c.Response.OutputStream.Write(bytes);
    }

    public void Dispose() => _server.Dispose();
}

/*
 * Defines the provider contract the gateway calls and two implementations that send the system
 * prompt and event JSON to a model, constraining the reply with FindingSchema.JsonSchema. Each
 * returns an AiCallResult with outcome, text, token counts and a short error. Caller cancellation
 * is rethrown, while other handled failures become Error results that carry only a fixed message,
 * an HTTP status or the exception type name.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SecManager.Core.Ai;

/// <summary>
/// Token counts default to zero; the gateway books usage only when their sum is positive.
/// </summary>
public sealed record AiCallResult(AiOutcome Outcome, string? Text = null, int InputTokens = 0, int OutputTokens = 0, string? Error = null);

/// <summary>A model that answers the gateway's system prompt and event JSON.</summary>
public interface IAiProvider
{
    Task<AiCallResult> CompleteAsync(string system, string userJson, CancellationToken ct);
}

/// <summary>Anthropic über das Messages-API. Der Schlüssel kommt zur Laufzeit.</summary>
public sealed class ClaudeProvider : IAiProvider
{
    private Func<string> _apiKey;
    private string _model;

    public ClaudeProvider(Func<string> apiKey, string model)
    {
        _apiKey = apiKey;
        _model = model;
    }

    public async Task<AiCallResult> CompleteAsync(string system, string userJson, CancellationToken ct)
    {
        // The key is read on every call, so a key set or cleared later takes effect without
        // rebuilding the provider; an empty key returns Error before any request is made.
        var apiKey = _apiKey();
        if (apiKey.Length == 0) return new(AiOutcome.Error, null, Error: "Kein API-Schlüssel hinterlegt.");

        try
        {
            // Client pro Anfrage.
            using var api = new Anthropic.AnthropicClient { ApiKey = apiKey, MaxRetries = 1, Timeout = TimeSpan.FromSeconds(60) };
            // The schema string is parsed into a property dictionary for the structured output
            // format, and the system block is marked for ephemeral caching.
            var schema = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(FindingSchema.JsonSchema)!;
            var resp = await api.Messages.Create(new Anthropic.Models.Messages.MessageCreateParams
            {
                Model = _model,
                MaxTokens = 2000,
                System = new List<Anthropic.Models.Messages.TextBlockParam>
                {
                    new Anthropic.Models.Messages.TextBlockParam { Text = system, CacheControl = new Anthropic.Models.Messages.CacheControlEphemeral() },
                },
                OutputConfig = new Anthropic.Models.Messages.OutputConfig
                {
                    Format = new Anthropic.Models.Messages.JsonOutputFormat { Schema = schema },
                },
                Messages = new List<Anthropic.Models.Messages.MessageParam>
                {
                    new Anthropic.Models.Messages.UserMessageParam { Content = userJson },
                },
            }, ct).ConfigureAwait(false);

            // Eingabe-, Cache-Lese- und Cache-Schreib-Tokens zählen alle drei als Eingabe.
            var input = (int)resp.Usage.InputTokens + (int)(resp.Usage.CacheCreationInputTokens ?? 0) + (int)(resp.Usage.CacheReadInputTokens ?? 0);
            var output = (int)resp.Usage.OutputTokens;

            // A refusal still carries its token counts so the gateway can book them.
            if (resp.StopReason == "refusal")
                return new(AiOutcome.Refused, null, input, output, "Das Modell hat die Anfrage abgelehnt.");
            // Only text blocks are concatenated and other content blocks are dropped; a reply
            // without text blocks yields an empty string.
            var text = string.Concat(resp.Content.Select(b => b.Value).OfType<Anthropic.Models.Messages.TextBlock>().Select(t => t.Text));
            return new(AiOutcome.Ok, text, input, output);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Nur der Typ, nie Meldung oder Antwortteil.
            return new(AiOutcome.Error, null, Error: ex.GetType().Name);
        }
    }
}

/// <summary>
/// Sends one non-streaming request to the /api/chat path under the configured base address.
/// </summary>
public sealed class OllamaProvider : IAiProvider
{
    private string _baseUrl;
    private string _model;
    private HttpMessageHandler? _handler;

    public OllamaProvider(string baseUrl, string model, HttpMessageHandler? handler = null)
    {
        _baseUrl = baseUrl;
        _model = model;
        _handler = handler;
    }

    public async Task<AiCallResult> CompleteAsync(string system, string userJson, CancellationToken ct)
    {
        // The loopback check runs on every call, before any client is created.
        if (!AiSettingsValidator.IsLoopbackUrl(_baseUrl))
            return new(AiOutcome.Error, null, Error: "Ollama-Adresse ist nicht lokal.");

        try
        {
            // A client is created per call; with an injected handler, passing false keeps the
            // handler usable after this client is disposed.
            using var http = _handler is null ? new HttpClient() : new HttpClient(_handler, false);
            http.Timeout = TimeSpan.FromSeconds(120);
            var payload = new
            {
                model = _model,
                stream = false,
                format = JsonSerializer.Deserialize<JsonElement>(FindingSchema.JsonSchema),
                messages = new[]
                {
                    new { role = "system", content = system },
                    new { role = "user", content = userJson },
                },
            };
            using var resp = await http.PostAsJsonAsync(_baseUrl.TrimEnd('/') + "/api/chat", payload, ct);
            if (!resp.IsSuccessStatusCode) return new(AiOutcome.Error, null, Error: "HTTP " + (int)resp.StatusCode);
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // A missing message or content throws KeyNotFoundException, which is caught below as
            // an Error; null content becomes empty text.
            var text = doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
            // Token counts come from prompt_eval_count and eval_count, each falling back to 0 when
            // absent or not an Int32.
            return new(AiOutcome.Ok, text, TryInt(doc, "prompt_eval_count"), TryInt(doc, "eval_count"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or OperationCanceledException)
        { return new(AiOutcome.Error, null, Error: ex.GetType().Name); }
    }

    private static int TryInt(JsonDocument d, string n)
        => d.RootElement.TryGetProperty(n, out var v) && v.TryGetInt32(out var i) ? i : 0;
}

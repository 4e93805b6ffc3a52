/*
 * Sends requests to AI servers of several kinds over one shared HTTP client. The native chat API
 * is used for the Ollama kind, and the OpenAI-compatible /v1 routes for the others. TestAsync
 * checks reachability, authorization and the model with a 15-second limit, and maps each failure
 * to a result code. ChatAsync builds one chat request, whose body shape depends on the kind, and
 * returns the reply text. JsonAnswer then pulls a JSON object out of that text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Talks to an AI server: Ollama through its own chat API, vLLM and llama.cpp (and the translation
/// service) through the OpenAI-compatible one, Whisper through its transcription route.
/// </summary>
internal static class AiClient
{
    /// <summary>
    /// Redirects, proxies and cookies are all off. The client's own timeout is infinite because
    /// each call links its own deadline to its cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    private static readonly TimeSpan TestLimit = TimeSpan.FromSeconds(15);

    internal sealed record TestResult(bool Ok, string Code, string? Detail = null);

    /// <summary>Whether the server answers and offers the model. Codes: Ok, Unauthorized, ModelMissing, Timeout, Unreachable, Failed.</summary>
    public static async Task<TestResult> TestAsync(string address, string kind, string model, string? apiKey, CancellationToken ct)
    {
        // The 15-second limit is linked to the caller's token, so either one cancels the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TestLimit);
        try
        {
            // The Ollama kind asks about the named model and the Whisper kind transcribes a tiny
            // silent clip with it. All other kinds list their models.
            using var request = kind switch
            {
                AiInterfaces.Ollama => new HttpRequestMessage(HttpMethod.Post, Combine(address, "/api/show"))
                {
                    Content = Body(new JsonObject { ["model"] = model })
                },
                AiInterfaces.Whisper => new HttpRequestMessage(HttpMethod.Post, OpenAi(address, "/audio/transcriptions"))
                {
                    Content = new MultipartFormDataContent
                    {
                        { new ByteArrayContent(Silence()) { Headers = { ContentType = new("audio/wav") } }, "file", "test.wav" },
                        { new StringContent(model), "model" }
                    }
                },
                _ => new HttpRequestMessage(HttpMethod.Get, OpenAi(address, "/models"))
            };
            Authorize(request, apiKey);
            using var response = await Http.SendAsync(request, timeout.Token);
            var text = await response.Content.ReadAsStringAsync(timeout.Token);
            // Both 401 and 403 count as a refused key, before any other status is looked at.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new(false, "Unauthorized", $"(HTTP {(int)response.StatusCode})");
            // For the two kinds that name the model in the request, a 404 means the model is
            // missing. For the model list it stays a plain failure.
            if (response.StatusCode == HttpStatusCode.NotFound && kind is AiInterfaces.Ollama or AiInterfaces.Whisper)
                return new(false, "ModelMissing", model);
            if (!response.IsSuccessStatusCode)
                return new(false, "Failed", $"HTTP {(int)response.StatusCode}");
            var json = JsonNode.Parse(text);
            if (kind is AiInterfaces.Ollama or AiInterfaces.Whisper)
                return json is JsonObject ? new(true, "Ok") : new(false, "Failed", "no JSON object");
            // Each entry's "id" is collected from the "data" array. Without such an array the
            // answer is a failure and not a missing model.
            var models = (json?["data"] as JsonArray)?.Select(x => x?["id"]?.GetValue<string>()).ToList();
            return models is null ? new(false, "Failed", "no model list")
                : models.Contains(model) ? new(true, "Ok")
                : new(false, "ModelMissing", model);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(false, "Timeout", $"({TestLimit.TotalSeconds:0} s)");
        }
        catch (HttpRequestException exception)
        {
            return new(false, "Unreachable", $"({exception.Message})");
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or UriFormatException)
        {
            return new(false, "Failed", exception.GetType().Name);
        }
    }

    /// <summary>
    /// One chat turn; returns the model's answer text. In JSON mode the answer is constrained by the
    /// schema (or to any JSON object). <paramref name="wholeUser"/> sends the instructions inside the
    /// user turn instead of as a system message. Failures throw HttpRequestException (status),
    /// InvalidDataException (no answer) or TaskCanceledException (timeout).
    /// </summary>
    public static async Task<string> ChatAsync(
        string address, string kind, string model, string? apiKey, string system, string user,
        (byte[] data, string media)? picture, bool jsonMode, TimeSpan timeout, CancellationToken ct,
        string? schema = null, bool think = false, AiSampling? sampling = null, bool wholeUser = false)
    {
        var messages = new JsonArray();
        // With wholeUser there is no system message. The instructions and the user text are joined
        // by a blank line into the single user turn.
        if (!wholeUser) messages.Add(new JsonObject { ["role"] = "system", ["content"] = system });
        var text = wholeUser ? system + "\n\n" + user : user;
        // The schema is parsed only in JSON mode, so an invalid schema throws JsonException before
        // any request is sent.
        var schemaNode = jsonMode && schema is not null ? JsonNode.Parse(schema) : null;
        JsonObject body;
        Uri url;
        if (kind == AiInterfaces.Ollama)
        {
            var message = new JsonObject { ["role"] = "user", ["content"] = text };
            // The Ollama kind takes pictures as a base64 list on the message, without the media
            // type.
            if (picture is { } image) message["images"] = new JsonArray(Convert.ToBase64String(image.data));
            messages.Add(message);
            var options = new JsonObject();
            if (sampling is not null)
            {
                options["temperature"] = sampling.Temperature;
                if (sampling.TopP is { } topP) options["top_p"] = topP;
                if (sampling.TopK is { } topK) options["top_k"] = topK;
                // The sampling values go under "options" with the native names, so MaxTokens
                // becomes num_predict.
                if (sampling.MaxTokens is { } max) options["num_predict"] = max;
            }
            body = new JsonObject { ["model"] = model, ["messages"] = messages, ["stream"] = false, ["think"] = think, ["options"] = options };
            // A missing schema falls back to the string "json", which asks for any JSON.
            if (jsonMode) body["format"] = schemaNode ?? "json";
            url = Combine(address, "/api/chat");
        }
        else
        {
            // With a picture the content turns into a text part and an image part carrying a data
            // URL, such as data:image/png;base64,… Without one it is the plain string.
            JsonNode content = picture is { } image
                ? new JsonArray(
                    new JsonObject { ["type"] = "text", ["text"] = text },
                    new JsonObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JsonObject { ["url"] = $"data:{image.media};base64,{Convert.ToBase64String(image.data)}" }
                    })
                : JsonValue.Create(text);
            messages.Add(new JsonObject { ["role"] = "user", ["content"] = content });
            body = new JsonObject { ["model"] = model, ["messages"] = messages, ["stream"] = false };
            if (sampling is not null)
            {
                body["temperature"] = sampling.Temperature;
                if (sampling.TopP is { } topP) body["top_p"] = topP;
                if (sampling.MaxTokens is { } max) body["max_tokens"] = max;
            }
            // vLLM and llama.cpp take the sampler's top_k and the chat template's thinking switch.
            if (kind is AiInterfaces.Vllm or AiInterfaces.LlamaCpp)
            {
                if (sampling?.TopK is { } topK) body["top_k"] = topK;
                body["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = think };
            }
            // A schema is sent as a json_schema format named "answer". Without one, only a JSON
            // object is required.
            if (jsonMode)
                body["response_format"] = schemaNode is not null
                    ? new JsonObject { ["type"] = "json_schema", ["json_schema"] = new JsonObject { ["name"] = "answer", ["schema"] = schemaNode } }
                    : new JsonObject { ["type"] = "json_object" };
            url = OpenAi(address, "/chat/completions");
        }

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The given timeout runs from here over both the send and the read of the body.
        limit.CancelAfter(timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = Body(body) };
        Authorize(request, apiKey);
        using var response = await Http.SendAsync(request, limit.Token);
        var answer = await response.Content.ReadAsStringAsync(limit.Token);
        // An error body is read but not passed on. Only the status code goes into the exception.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The AI server answered {(int)response.StatusCode}.", null, response.StatusCode);
        var json = JsonNode.Parse(answer);
        var reply = kind == AiInterfaces.Ollama
            ? json?["message"]?["content"]
            : json?["choices"]?[0]?["message"]?["content"];
        // A missing, non-string or empty content throws, so callers never get an empty answer.
        return reply?.GetValueKind() == JsonValueKind.String && reply.GetValue<string>() is { Length: > 0 } result
            ? result
            : throw new InvalidDataException("The AI server gave no answer.");
    }

    /// <summary>
    /// The JSON object in an answer. Reasoning text (a think block or plain text) may stand before
    /// it, and a code fence around it.
    /// </summary>
    public static JsonObject? JsonAnswer(string answer)
    {
        // Every candidate runs from an opening brace to the last closing brace in the text. For
        // example, in "<think>try {x}</think> {"a":1}", the slice from the first brace fails to
        // parse. The loop moves to the next brace, and {"a":1} parses and is returned.
        var end = answer.LastIndexOf('}');
        // If the text has no closing brace, end is -1 and the loop does not run, so the result is
        // null.
        for (var start = answer.IndexOf('{'); start >= 0 && start < end; start = answer.IndexOf('{', start + 1))
        {
            try
            {
                // A slice that parses to an array or a scalar is skipped just like one that fails
                // to parse.
                if (JsonNode.Parse(answer[start..(end + 1)]) is JsonObject json) return json;
            }
            catch (JsonException) { }
        }
        return null;
    }

    private static StringContent Body(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    private static void Authorize(HttpRequestMessage request, string? apiKey)
    {
        // The key is trimmed, and a blank key sends no Authorization header.
        if (!string.IsNullOrWhiteSpace(apiKey)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
    }

    private static Uri Combine(string address, string path) => new(address.TrimEnd('/') + path);

    /// <summary>The OpenAI-compatible route; the address may already end in /v1.</summary>
    private static Uri OpenAi(string address, string path)
    {
        var root = address.TrimEnd('/');
        return new(root + (root.EndsWith("/v1", StringComparison.Ordinal) ? "" : "/v1") + path);
    }

    /// <summary>A tenth of a second of silence, 16 kHz mono, as WAV.</summary>
    private static byte[] Silence()
    {
        // 1600 samples at 16000 Hz last 0.1 s. At two bytes each that makes 3200 bytes of data.
        const int samples = 1600;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // This is the standard RIFF/WAVE header. The size after "RIFF" counts the 36 header bytes
        // after it plus the data, so 3236 here.
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVEfmt "u8);
        // The fmt chunk has size 16, then PCM format 1, one channel, 16000 samples per second and
        // 32000 bytes per second (16000 × 2).
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(16000); writer.Write(32000);
        // The block alignment is 2 bytes and the sample size 16 bits, then the data chunk and its
        // length in bytes.
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(samples * 2);
        // The zeroed 16-bit samples are the silence.
        writer.Write(new byte[samples * 2]);
        return stream.ToArray();
    }
}

/*
 * Turns recorded WAV bytes into cleaned text by posting them as a multipart form to a
 * whisper-server endpoint and reading back its JSON or plain-text reply. TranscribeAsync builds
 * the request, turns connection failures, timeouts and non-success statuses into SpeechException
 * with a user-facing message, and hands the body to ExtractText, which passes the text through
 * Clean. IsAliveAsync separately probes the root of the same host. The endpoint string is parsed
 * once in the constructor, so Host and Port need no further parsing.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SesliAsistan.Protocol.Speech;

/// <summary>
/// whisper-server istemcisi: WAV kaydını HTTP sunucusuna gönderir, çözülen
/// metni temizleyip döndürür.
/// </summary>
public sealed class WhisperClient
{
    private readonly HttpClient _httpClient;
    private string _endpoint;
    private string _language;
    private readonly Uri _endpointUri;

    public WhisperClient(HttpClient httpClient, string endpoint, string language = "tr")
    {
        _httpClient = httpClient;
        _endpoint = endpoint;
        _language = language;
        // Parsing here means a malformed endpoint fails when the client is built rather than on
        // the first request.
        _endpointUri = new Uri(_endpoint);
    }

    public string Endpoint => _endpoint;
    public string Host => _endpointUri.Host;
    public int Port => _endpointUri.Port;

    /// <summary>
    /// <paramref name="wav"/> Whisper'a gönderilir, çıktı temizlenip döner.
    /// <paramref name="prompt"/> verilirse istem olarak eklenir.
    /// </summary>
    public async Task<string> TranscribeAsync(
        byte[] wav,
        CancellationToken cancellationToken,
        string? prompt = null)
    {
        using var content = new MultipartFormDataContent();

        var file = new ByteArrayContent(wav);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        content.Add(file, "file", "kayit.wav");

        // The server reads these fields by name; asking for "json" is what lets ExtractText find a
        // "text" property in the reply.
        content.Add(new StringContent(_language), "language");
        content.Add(new StringContent("json"), "response_format");
        content.Add(new StringContent("0"), "temperature");

        // A null, empty or whitespace-only prompt adds no form field at all.
        if (!string.IsNullOrWhiteSpace(prompt))
        {
            content.Add(new StringContent(prompt, Encoding.UTF8), "prompt");
        }

        HttpResponseMessage response;
        try
        {
            response = await _httpClient.PostAsync(_endpoint, content, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new SpeechException(
                $"Ses çevirme sunucusuna ulaşılamadı ({_endpoint}). whisper-server çalışıyor mu?", ex);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, so this is the HttpClient
            // timeout; a real caller cancellation passes through as TaskCanceledException.
            throw new SpeechException("Ses çevirme zaman aşımına uğradı. Model çok büyük veya bilgisayar yavaş olabilir.");
        }

        using (response)
        {
            // The body is read before the status check so that an error reply's text can be placed
            // in the exception message.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new SpeechException($"Ses çevirme hatası ({(int)response.StatusCode}): {Trim(body)}");
            }

            return ExtractText(body);
        }
    }

    /// <summary>
    /// Sunucu ayakta mı? Kök adrese GET atılır.
    /// </summary>
    public async Task<bool> IsAliveAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Any HTTP status counts as alive; an exception of any kind, including cancellation
            // through the token, yields false instead of being thrown.
            using var response = await _httpClient.GetAsync(BaseOf(_endpoint), cancellationToken);
            // Herhangi bir yanıt (404 dahil) = süreç ayakta ve HTTP dinliyor;
            // HttpRequestException/Timeout = ulaşılamıyor.
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// <c>{"text": "..."}</c> yanıtından metni çıkarır. Yanıt JSON değilse
    /// gövde olduğu gibi temizlenip döner.
    /// </summary>
    private static string ExtractText(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // A JSON null "text" becomes an empty string after cleaning.
            if (document.RootElement.TryGetProperty("text", out var text))
            {
                return Clean(text.GetString() ?? string.Empty);
            }

            // This SpeechException is not a JsonException, so it escapes the catch below and
            // reaches the caller.
            if (document.RootElement.TryGetProperty("error", out var error))
            {
                throw new SpeechException($"Ses çevirme hatası: {error}");
            }
        }
        catch (JsonException)
        {
            // JSON değil: gövde olduğu gibi kullanılır.
        }

        // Used both for non-JSON bodies and for JSON that has neither "text" nor "error", in which
        // case the raw JSON text is cleaned and returned.
        return Clean(body);
    }

    // Sessizlik/müzik işaretlerini atar, satır sonlarını ve art arda boşlukları tek boşluğa indirir.
    private static string Clean(string text)
    {
        var cleaned = text.Trim();
        // Markers are removed with a case-insensitive ordinal comparison, anywhere in the text.
        foreach (var junk in new[] { "[BLANK_AUDIO]", "[MÜZİK]", "[Müzik]", "(sessizlik)", "[SESSİZLİK]" })
        {
            cleaned = cleaned.Replace(junk, string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        cleaned = cleaned.ReplaceLineEndings(" ");
        // Collapsing repeats until none remain; for example "a\n\n   b" becomes "a    b" after
        // line endings are replaced, then "a  b", then "a b".
        while (cleaned.Contains("  ", StringComparison.Ordinal))
        {
            cleaned = cleaned.Replace("  ", " ", StringComparison.Ordinal);
        }

        return cleaned.Trim();
    }

    private static string BaseOf(string endpoint)
    {
        var uri = new Uri(endpoint);
        return $"{uri.Scheme}://{uri.Authority}/";
    }

    /// <summary>
    /// Limits error bodies in messages; a 500-character body becomes its first 300 characters
    /// followed by an ellipsis.
    /// </summary>
    private static string Trim(string value) => value.Length > 300 ? value[..300] + "…" : value;
}

/// <summary>
/// Kullanıcıya gösterilebilir ses çevirme hatası (ham istisna değil).
/// </summary>
public sealed class SpeechException(string message, Exception? inner = null) : Exception(message, inner);

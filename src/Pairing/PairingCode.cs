/*
 * Turns a pairing string into a server address and access token. Parse recognises either a
 * custom-scheme URI or a JSON object and yields a PairingRequest, or null for anything else.
 * ResolveAsync then uses a token from the request directly, or trades a one-time code for a token
 * by posting it to the host's /pair/exchange endpoint. Failures of the exchange come back as a
 * PairingResult with Ok false and an Error text rather than as exceptions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Cursormote.Pairing;

public sealed class PairingRequest
{
    public string Host { get; init; } = "";
    public string? Code { get; init; }
    public string? Token { get; init; }
}

public sealed class PairingResult
{
    public bool Ok { get; init; }
    public string? ServerUrl { get; init; }
    public string? Token { get; init; }
    public string? Error { get; init; }
}

public static class PairingParser
{
    /// <summary>curzordroid://pair?host=...&amp;code=... or JSON payload</summary>
    public static PairingRequest? Parse(string raw)
    {
        // Trimming first keeps leading whitespace or a trailing newline from defeating the prefix
        // checks below.
        raw = raw.Trim();

        if (raw.StartsWith("curzordroid://", StringComparison.OrdinalIgnoreCase))
            return ParseUri(raw);

        // JSON is recognised only by a leading brace, so a JSON array or bare value returns null.
        if (raw.StartsWith('{'))
            return ParseJson(raw);

        return null;
    }

    static PairingRequest? ParseUri(string uriString)
    {
        if (!Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
            return null;

        // Both URI forms need a non-blank host query value, otherwise the whole payload is
        // rejected.
        var host = GetQuery(uri, "host");
        if (string.IsNullOrWhiteSpace(host))
            return null;

        return uri.Host.ToLowerInvariant() switch
        {
            "pair" => new PairingRequest { Host = host, Code = GetQuery(uri, "code") },
            "connect" => new PairingRequest { Host = host, Token = GetQuery(uri, "token") },
            _ => null,
        };
    }

    /// <summary>
    /// Splits the query by hand, skips pieces without '=', compares unescaped keys
    /// case-insensitively and returns the first match, unescaped and trimmed; a '+' is left as is,
    /// not turned into a space.
    /// </summary>
    static string? GetQuery(Uri uri, string key)
    {
        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = part.IndexOf('=');
            if (idx < 0) continue;
            var k = Uri.UnescapeDataString(part[..idx]);
            if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(part[(idx + 1)..]).Trim();
        }

        return null;
    }

    static PairingRequest? ParseJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // "host" takes priority: if it is present but null, the result is null even when
            // "serverUrl" is set, and a non-string value throws into the catch below.
            var host = root.TryGetProperty("host", out var h) ? h.GetString()
                : root.TryGetProperty("serverUrl", out var u) ? u.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(host)) return null;

            return new PairingRequest
            {
                Host = host,
                Code = root.TryGetProperty("code", out var c) ? c.GetString() : null,
                Token = root.TryGetProperty("token", out var t) ? t.GetString() : null,
            };
        }
        catch
        {
            // Malformed JSON and wrong value kinds are treated the same as unrecognised input.
            return null;
        }
    }
}

public static class PairingClient
{
    public static async Task<PairingResult> ExchangeCodeAsync(string host, string code, CancellationToken ct = default)
    {
        try
        {
            var baseUrl = NormalizeHost(host);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var body = JsonSerializer.Serialize(new { code = code.Trim() });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            // A non-success status does not throw here, so the server's JSON body, including its
            // "error" field, still reaches the caller.
            using var response = await http.PostAsync($"http://{baseUrl}/pair/exchange", content, ct);
            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // On success both "serverUrl" and "token" must be present; if either is missing,
            // GetProperty throws and the catch turns it into an error result.
            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                return new PairingResult
                {
                    Ok = true,
                    ServerUrl = root.GetProperty("serverUrl").GetString(),
                    Token = root.GetProperty("token").GetString(),
                };
            }

            var error = root.TryGetProperty("error", out var e) ? e.GetString() : "Pairing failed";
            return new PairingResult { Ok = false, Error = error };
        }
        catch (Exception ex)
        {
            // Timeouts, cancellation, network failures and unparsable bodies all end up as the
            // Error text.
            return new PairingResult { Ok = false, Error = ex.Message };
        }
    }

    public static async Task<PairingResult> ResolveAsync(PairingRequest request, CancellationToken ct = default)
    {
        // A token takes priority over a code, and Host is passed through as ServerUrl without
        // normalising.
        if (!string.IsNullOrWhiteSpace(request.Token))
        {
            return new PairingResult
            {
                Ok = true,
                ServerUrl = request.Host,
                Token = request.Token.Trim(),
            };
        }

        if (!string.IsNullOrWhiteSpace(request.Code))
            return await ExchangeCodeAsync(request.Host, request.Code!, ct);

        return new PairingResult { Ok = false, Error = "Invalid pairing data" };
    }

    static string NormalizeHost(string host)
    {
        var h = host.Trim().TrimEnd('/');
        if (h.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            h = h[7..];
        if (h.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            h = h[8..];
        return h;
    }
}

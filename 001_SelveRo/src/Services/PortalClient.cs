/*
 * Talks to the player portal's HTTP API through an anonymous status feed, a username and password
 * sign-in that keeps a session token in memory, the account's character list, and rescue and warp
 * actions on one character. SignInAndListAsync signs in only when there is no session or the
 * account changed, then lists characters, and signs in once more if the listing fails with a
 * login-related message. Portal calls go through one static HttpClient whose handler uses a static
 * cookie container, so cookies outlive an instance while the token and login do not. Character
 * rows come from /api/me, and blank zones are then filled from /api/status or the per-character
 * endpoint. The test-server check uses its own client, which keeps no cookies and follows no
 * redirects.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SelveRo.Models;

namespace SelveRo.Services;

/// <summary>
/// Client for the player portal. Signs in over the portal's own username + password (/api/login)
/// and lists the characters on the account (/api/me).
///
/// One HttpClient + cookie container is kept for the whole launcher session.
/// </summary>
public sealed class PortalClient
{
    /// <summary>
    /// ClearSession expires only the cookies the shared container holds for this URI.
    /// </summary>
    public const string DefaultUrl = "https://portal.game-portal.example";

    /// <summary>
    /// Fixed list of warp destinations, each pairing a short Key with a display Name.
    /// </summary>
    public static readonly PortalWarpDest[] WarpDests =
    [
        new PortalWarpDest { Key = "home", Name = "Home Point" },
        new PortalWarpDest { Key = "jeuno", Name = "Jeuno" },
        new PortalWarpDest { Key = "sandoria", Name = "San d'Oria" },
        new PortalWarpDest { Key = "bastok", Name = "Bastok" },
        new PortalWarpDest { Key = "windurst", Name = "Windurst" },
        new PortalWarpDest { Key = "whitegate", Name = "Whitegate" },
    ];

    /// <summary>
    /// Default options, used by JsonContent for every request body, so property names go out
    /// exactly as written on the anonymous types: login, password, charid, dest.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new();
    /// <summary>Shared across instances so the session cookie survives panel opens.</summary>
    private static readonly CookieContainer Cookies = new();
    /// <summary>
    /// Must stay below Cookies, because static field initializers run in textual order and Create
    /// reads Cookies; moved above it, the handler would receive a null container.
    /// </summary>
    private static readonly HttpClient Http = Create();
    /// <summary>
    /// Separate client for the test-server check, with cookies disabled, so that call neither sends
    /// nor stores the portal session cookies.
    /// </summary>
    private static readonly HttpClient TestServerHttp = CreateTestServerHttp();

    /// <summary>Signed-in session token returned by /api/login, kept only in RAM.</summary>
    private string? _token;
    /// <summary>
    /// Set only after a successful /api/login, and used by SignInAndListAsync to tell whether the
    /// requested account is the one already signed in.
    /// </summary>
    private string? _login;

    /// <summary>The account whose session is currently loaded, if any.</summary>
    public string? SignedInLogin => _login;

    /// <summary>True once the portal has recognized this session.</summary>
    public bool HasSession => !string.IsNullOrWhiteSpace(_token) || !string.IsNullOrWhiteSpace(_login);

    /// <summary>Forget the signed-in portal session and its cookies.</summary>
    public void ClearSession()
    {
        // Resets both in-memory fields, then marks each cookie held for DefaultUrl as expired so
        // the shared container stops sending them.
        _token = null;
        _login = null;
        foreach (Cookie cookie in Cookies.GetCookies(new Uri(DefaultUrl)))
            cookie.Expired = true;
    }

    // -------------------------------------------------------------------
    // Public status (no account needed)
    // -------------------------------------------------------------------

    /// <summary>
    /// Read the always-public portal status feed. No account, no cookies, no charid — just whether
    /// the portal is up and how many are online right now.
    /// </summary>
    public async Task<PortalStatus> GetStatusAsync(string baseUrl, CancellationToken cancel = default)
    {
        // Any failure, including a timeout, a name lookup error, cancellation or malformed JSON,
        // lands in the catch and becomes a status message rather than an exception.
        try
        {
            using HttpResponseMessage res = await Http.GetAsync(Combine(baseUrl, "/api/status"), cancel);
            // A non-success HTTP status returns a message-only status without reading the body.
            if (!res.IsSuccessStatusCode)
                return new PortalStatus
                {
                    Headline = "Legendary is unreachable",
                    Detail = "The player portal did not answer. The world may still be up.",
                };

            string text = await res.Content.ReadAsStringAsync(cancel);
            using JsonDocument doc = JsonDocument.Parse(text);

            // A missing "online" counts as 0; a value that is not a JSON number makes GetInt32
            // throw, which is caught below.
            int online = doc.RootElement.TryGetProperty("online", out JsonElement o) ? o.GetInt32() : 0;
            // For example, an online count of 1 gives "1 adventurer online", and 0 gives "0
            // adventurers online".
            return new PortalStatus
            {
                Reachable = true,
                Online = online,
                Headline = online == 1 ? "1 adventurer online" : $"{online} adventurers online",
                Detail = "Portal is up. Counts who is logged into the world right now.",
            };
        }
        catch (Exception ex)
        {
            // ShortError prefers the inner exception's message, such as the socket error that
            // HttpClient wraps in an HttpRequestException.
            return new PortalStatus { Headline = "Can't reach Legendary", Detail = ShortError(ex) };
        }
    }

    // -------------------------------------------------------------------
    // Sign-in by username + password, then authenticated character list
    // -------------------------------------------------------------------

    /// <summary>
    /// Sign in with the portal's own username + password (/api/login), then list the account's
    /// characters (/api/me).
    /// </summary>
    public async Task<IReadOnlyList<PortalCharacterRow>> SignInAndListAsync(
        string baseUrl, string login, string password, CancellationToken cancel = default)
    {
        // A blank login or password ends any session and returns an empty list without contacting
        // the portal.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
        {
            ClearSession();
            return [];
        }

        // The session is reused when its login matches, compared case-insensitively, and the
        // password is not compared; signing in as another account forces a fresh /api/login.
        if (!HasSession || !string.Equals(_login, login, StringComparison.OrdinalIgnoreCase))
            await SignInAsync(baseUrl, login, password, cancel);

        // The retry filter matches the text that EnsureOk puts into its exception. For example, a
        // 401 with an empty body yields "Portal returned 401.", which contains "401", so sign-in
        // runs once more and the listing repeats; a second failure propagates to the caller.
        try
        {
            return await ListCharactersAsync(baseUrl, cancel);
        }
        catch (InvalidOperationException ex) when (
            ex.Message.Contains("log in", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("expired", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("401"))
        {
            await SignInAsync(baseUrl, login, password, cancel);
            return await ListCharactersAsync(baseUrl, cancel);
        }
    }

    // -------------------------------------------------------------------
    // Test-server credential check — no session/cookie interaction
    // -------------------------------------------------------------------

    public readonly record struct TestServerDecision(bool Allowed, bool Reachable, string? Host);

    /// <summary>
    /// Unauthorized maps to (not allowed, reachable); any other non-success status, or any
    /// exception, maps to (not allowed, unreachable). Success needs "ok": true and a non-blank
    /// "host", which is returned trimmed. The call neither reads nor changes _token, _login or the
    /// cookies.
    /// </summary>
    public async Task<TestServerDecision> TestServerDecisionAsync(
        string baseUrl, string login, string password, CancellationToken cancel = default)
    {
        try
        {
            // The endpoint comes from UkTrialAssetProvisioner.ValidateTrustedEndpoint rather than
            // from Combine; if that call throws, the catch reports the server as unreachable.
            Uri endpoint = UkTrialAssetProvisioner.ValidateTrustedEndpoint(
                baseUrl, "/api/launcher/test-server");
            using HttpResponseMessage res = await TestServerHttp.PostAsync(
                endpoint, JsonContent(new { login, password }), cancel);
            if (res.StatusCode == HttpStatusCode.Unauthorized) return new(false, true, null);
            if (!res.IsSuccessStatusCode) return new(false, false, null);

            string text = await res.Content.ReadAsStringAsync(cancel);
            using JsonDocument doc = JsonDocument.Parse(text);
            // Any "ok" other than JSON true, such as the string "true" or the number 1, counts as
            // a refusal.
            if (!doc.RootElement.TryGetProperty("ok", out JsonElement ok)
                || ok.ValueKind != JsonValueKind.True)
                return new(false, true, null);
            if (!doc.RootElement.TryGetProperty("host", out JsonElement hostElement))
                return new(false, true, null);
            // A JSON null host gives null and a refusal, while a non-string host makes GetString
            // throw and ends in the unreachable result.
            string? host = hostElement.GetString();
            return string.IsNullOrWhiteSpace(host) ? new(false, true, null) : new(true, true, host.Trim());
        }
        catch
        {
            return new(false, false, null);
        }
    }

    // -------------------------------------------------------------------
    // Authenticated character actions — rescue / warp
    // -------------------------------------------------------------------

    public async Task RescueAsync(string baseUrl, int charId, CancellationToken cancel = default)
    {
        // Rescue and warp send the bearer token from the last sign-in along with any cookies in
        // the shared container; EnsureOk turns a non-success reply into an
        // InvalidOperationException carrying the portal's message.
        using var req = Authorized(HttpMethod.Post, Combine(baseUrl, "/api/char/rescue"));
        req.Content = JsonContent(new { charid = charId });
        using HttpResponseMessage res = await Http.SendAsync(req, cancel);
        await EnsureOk(res, cancel);
    }

    /// <summary>
    /// dest is sent exactly as passed in.
    /// </summary>
    public async Task WarpAsync(string baseUrl, int charId, string dest, CancellationToken cancel = default)
    {
        using var req = Authorized(HttpMethod.Post, Combine(baseUrl, "/api/char/warp"));
        req.Content = JsonContent(new { charid = charId, dest });
        using HttpResponseMessage res = await Http.SendAsync(req, cancel);
        await EnsureOk(res, cancel);
    }

    // -------------------------------------------------------------------
    // Internals
    // -------------------------------------------------------------------

    private async Task SignInAsync(string baseUrl, string login, string password, CancellationToken cancel)
    {
        // Clearing first means a failed sign-in leaves no session at all, rather than the previous
        // account's.
        ClearSession();

        using HttpResponseMessage res = await Http.PostAsync(
            Combine(baseUrl, "/api/login"),
            JsonContent(new { login, password }),
            cancel);
        // EnsureOk throws on a rejected login, so _login and _token are set only after a success
        // status.
        await EnsureOk(res, cancel);

        string text = await res.Content.ReadAsStringAsync(cancel);
        using JsonDocument doc = JsonDocument.Parse(text);
        // _login is recorded even when the body has no "token"; later requests then carry no
        // Authorization header and send only what cookies the shared container holds.
        _login = login;
        if (doc.RootElement.TryGetProperty("token", out JsonElement token))
            _token = token.GetString();
    }

    /// <summary>
    /// Expects an earlier sign-in, and builds one row per element of the "characters" array before
    /// filling any blank zones.
    /// </summary>
    private async Task<IReadOnlyList<PortalCharacterRow>> ListCharactersAsync(string baseUrl, CancellationToken cancel)
    {
        using var req = Authorized(HttpMethod.Get, Combine(baseUrl, "/api/me"));
        using HttpResponseMessage res = await Http.SendAsync(req, cancel);
        await EnsureOk(res, cancel);

        string text = await res.Content.ReadAsStringAsync(cancel);
        using JsonDocument doc = JsonDocument.Parse(text);

        // A body without a "characters" array returns an empty list and skips zone filling.
        if (!doc.RootElement.TryGetProperty("characters", out JsonElement chars)
            || chars.ValueKind != JsonValueKind.Array)
            return [];

        var rows = new List<PortalCharacterRow>();
        foreach (JsonElement c in chars.EnumerateArray())
        {
            // Missing fields fall back to name "", job "?", level 0 and zone ""; a mainLvl that is
            // not a JSON number makes GetInt32 throw out of the whole listing.
            string name = c.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            string job = c.TryGetProperty("mainJob", out var mj) ? mj.GetString() ?? "?" : "?";
            int lvl = c.TryGetProperty("mainLvl", out var ml) ? ml.GetInt32() : 0;
            string zone = c.TryGetProperty("zone", out var z) ? z.GetString() ?? "" : "";
            bool online = c.TryGetProperty("online", out var on) && on.ValueKind == JsonValueKind.True;
            bool jailed = c.TryGetProperty("jailed", out var jl) && jl.ValueKind == JsonValueKind.True;
            // Jailed takes precedence over online.
            string status = jailed ? "Jailed" : online ? "Online" : "Offline";
            string head = $"{job} {lvl}";
            // For example, WAR, level 75, online in Jeuno gives Detail "WAR 75  ·  Online  ·
            // Jeuno"; with no zone it gives "WAR 75  ·  Online".
            string detail = string.IsNullOrWhiteSpace(zone) ? status : $"{status}  ·  {zone}";

            // A jailed character can neither be rescued nor warped and shows "JAILED"; an online
            // one can be rescued but not warped. A missing charid becomes 0, which zone filling
            // treats as having no per-character lookup.
            rows.Add(new PortalCharacterRow
            {
                CharId = c.TryGetProperty("charid", out var id) ? id.GetInt32() : 0,
                Name = name,
                JobLine = head,
                Zone = zone,
                Detail = $"{head}  ·  {detail}",
                Online = online,
                Jailed = jailed,
                CanRescue = !jailed,
                CanWarp = !jailed && !online,
                RescueLabel = jailed ? "JAILED" : "UNSTICK",
            });
        }
        return await FillMissingZonesAsync(baseUrl, rows, cancel);
    }

    /// <summary>/api/me has no zone — fill it from /api/status players or GET /api/char/{id}.</summary>
    private async Task<IReadOnlyList<PortalCharacterRow>> FillMissingZonesAsync(
        string baseUrl, List<PortalCharacterRow> rows, CancellationToken cancel)
    {
        // Returns the rows unchanged, with no extra requests, when every row already has a zone.
        if (rows.All(r => !string.IsNullOrWhiteSpace(r.Zone))) return rows;

        // Stays null if the status call fails or returns a non-success status, leaving only the
        // per-character lookup.
        Dictionary<string, string>? onlineZones = null;
        try
        {
            using HttpResponseMessage statusRes = await Http.GetAsync(Combine(baseUrl, "/api/status"), cancel);
            if (statusRes.IsSuccessStatusCode)
            {
                string statusText = await statusRes.Content.ReadAsStringAsync(cancel);
                using JsonDocument doc = JsonDocument.Parse(statusText);
                // Keyed by player name, ignoring case; a repeated name keeps the last zone seen.
                onlineZones = new(StringComparer.OrdinalIgnoreCase);
                if (doc.RootElement.TryGetProperty("players", out JsonElement players)
                    && players.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement p in players.EnumerateArray())
                    {
                        string pname = p.TryGetProperty("name", out var pn) ? pn.GetString() ?? "" : "";
                        string pzone = p.TryGetProperty("zone", out var pz) ? pz.GetString() ?? "" : "";
                        if (!string.IsNullOrWhiteSpace(pname) && !string.IsNullOrWhiteSpace(pzone))
                            onlineZones[pname] = pzone;
                    }
                }
            }
        }
        catch
        {
            // zone is presentation-only; keep the row and let the char endpoint try.
        }

        var filled = new List<PortalCharacterRow>(rows.Count);
        foreach (PortalCharacterRow row in rows)
        {
            string zone = row.Zone;
            // Tries the status feed first, then the per-character endpoint only for rows still
            // blank with a positive charid; these lookups run one after another, one request per
            // such row.
            if (string.IsNullOrWhiteSpace(zone) && onlineZones != null
                && onlineZones.TryGetValue(row.Name, out string? z))
                zone = z;
            if (string.IsNullOrWhiteSpace(zone) && row.CharId > 0)
                zone = await ReadCharZoneAsync(baseUrl, row.CharId, cancel) ?? "";

            // A row whose zone did not change is passed through as the same object; otherwise a
            // copy is built with the new zone and Detail rebuilt in the same format as
            // ListCharactersAsync.
            if (zone == row.Zone)
            {
                filled.Add(row);
                continue;
            }

            string status = row.Jailed ? "Jailed" : row.Online ? "Online" : "Offline";
            string detail = string.IsNullOrWhiteSpace(zone) ? status : $"{status}  ·  {zone}";
            filled.Add(new PortalCharacterRow
            {
                CharId = row.CharId,
                Name = row.Name,
                JobLine = row.JobLine,
                Zone = zone,
                Detail = $"{row.JobLine}  ·  {detail}",
                Online = row.Online,
                Jailed = row.Jailed,
                CanRescue = row.CanRescue,
                CanWarp = row.CanWarp,
                RescueLabel = row.RescueLabel,
            });
        }
        return filled;
    }

    /// <summary>
    /// Any failure, whether a non-success status, a missing "zone" or an exception, returns null,
    /// so a lookup problem only leaves the zone blank.
    /// </summary>
    private async Task<string?> ReadCharZoneAsync(string baseUrl, int charId, CancellationToken cancel)
    {
        try
        {
            using var req = Authorized(HttpMethod.Get, Combine(baseUrl, $"/api/char/{charId}"));
            using HttpResponseMessage res = await Http.SendAsync(req, cancel);
            if (!res.IsSuccessStatusCode) return null;
            string text = await res.Content.ReadAsStringAsync(cancel);
            using JsonDocument doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("zone", out JsonElement zone) ? zone.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>New request carrying the signed-in session token.</summary>
    private HttpRequestMessage Authorized(HttpMethod method, string url)
    {
        // With no token, the request goes out with no Authorization header.
        var req = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(_token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return req;
    }

    private static HttpContent JsonContent(object body)
        => new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");

    /// <summary>
    /// Reads the body only on failure; the message is the portal's detail, else the trimmed raw
    /// body, else the status code, for example "Portal returned 403." for an empty 403.
    /// </summary>
    private static async Task EnsureOk(HttpResponseMessage res, CancellationToken cancel)
    {
        if (res.IsSuccessStatusCode) return;
        string body = await res.Content.ReadAsStringAsync(cancel);
        throw new InvalidOperationException(ReadDetail(body) ?? $"Portal returned {(int)res.StatusCode}.");
    }

    /// <summary>Pull { "detail": "..." } out of a JSON error body, if present.</summary>
    private static string? ReadDetail(string text)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            // A non-string detail, such as an array of validation errors, is returned as its raw
            // JSON text.
            if (doc.RootElement.TryGetProperty("detail", out JsonElement d))
                return d.ValueKind == JsonValueKind.String ? d.GetString() : d.ToString();
        }
        catch
        {
            // not JSON — use the raw body below
        }
        // Also reached when the body parses but has no "detail", or when its root is not an object
        // and TryGetProperty throws into the catch.
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private static string Combine(string baseUrl, string path) => baseUrl.TrimEnd('/') + path;

    private static string ShortError(Exception ex)
        => ex.InnerException?.Message ?? ex.Message;

    /// <summary>
    /// The 15-second timeout covers every portal call on this client, and cookies set by any
    /// response are stored in the shared container.
    /// </summary>
    private static HttpClient Create()
    {
        var client = new HttpClient(new HttpClientHandler
        {
            CookieContainer = Cookies,
            UseCookies = true,
        });
        client.Timeout = TimeSpan.FromSeconds(15);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SelveRo/1.0");
        return client;
    }

    private static HttpClient CreateTestServerHttp()
        => new HttpClient(CreateTestServerHandler()) { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Follows no redirects, keeps no cookies and sends no Windows credentials, so a 3xx reply
    /// counts as non-success and TestServerDecisionAsync reports the server unreachable.
    /// </summary>
    internal static HttpMessageHandler CreateTestServerHandler() => new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
        Credentials = null,
        AutomaticDecompression = DecompressionMethods.None,
    };
}

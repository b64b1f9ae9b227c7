// Portal stand-in: a plain stand-in for the Legendary player portal and its download host, for local
// runs and tests (not the real portal). It answers the requests SelveRo's PortalClient makes under /api
// from an accounts file loaded at start, keeps the state in memory for the run, and serves every other
// path from a folder (update feeds, launcher feed, client download objects) with Range requests honoured.
// Options: --urls http://127.0.0.1:PORT, --accounts FILE (default: accounts.sample.json beside it),
// --files FOLDER (nothing is served without it).
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var app = WebApplication.CreateBuilder(args).Build();
var accounts = JsonSerializer.Deserialize<AccountsFile>(File.ReadAllText(
        app.Configuration["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.sample.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!.Accounts;
var sessions = new Dictionary<string, Account>(); // token -> account; accounts is the lock for all state
var warps = new Dictionary<string, string>
{
    ["jeuno"] = "Lower Jeuno", ["sandoria"] = "Southern San d'Oria", ["bastok"] = "Bastok Markets",
    ["windurst"] = "Windurst Woods", ["whitegate"] = "Aht Urhgan Whitegate",
};

if (app.Configuration["files"] is { } files)
    app.UseWhen(c => !c.Request.Path.StartsWithSegments("/api"), a => a.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(files)),
        ServeUnknownFileTypes = true,
    }));

app.MapGet("/api/status", () =>
{
    lock (accounts)
    {
        var players = accounts.SelectMany(a => a.Characters).Where(c => c.Online)
            .Select(c => new { c.Name, c.Zone }).ToList();
        return Results.Ok(new { online = players.Count, players });
    }
});

app.MapPost("/api/login", (Credentials body, HttpResponse res) =>
{
    if (Check(body) is not { } account) return Detail(401, "Wrong login or password.");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    lock (accounts) sessions[token] = account;
    res.Cookies.Append("session", token, new CookieOptions { HttpOnly = true });
    return Results.Ok(new { token });
});

app.MapGet("/api/me", (HttpRequest req) =>
{
    if (Session(req) is not { } account) return Detail(401, "Please log in.");
    lock (accounts)
        return Results.Ok(new
        {
            characters = account.Characters
                .Select(c => new { c.Charid, c.Name, c.MainJob, c.MainLvl, c.Online, c.Jailed }).ToList(),
        });
});

app.MapGet("/api/char/{id:int}", (int id, HttpRequest req) =>
    WithCharacter(req, id, c => Results.Ok(new { zone = c.Zone })));

app.MapPost("/api/char/rescue", (CharRequest body, HttpRequest req) => WithCharacter(req, body.Charid, c =>
{
    if (c.Jailed) return Detail(409, $"{c.Name} is jailed and cannot be moved.");
    c.Zone = "Lower Jeuno";
    return Results.Ok(new { zone = c.Zone });
}));

app.MapPost("/api/char/warp", (CharRequest body, HttpRequest req) => WithCharacter(req, body.Charid, c =>
{
    if (c.Jailed) return Detail(409, $"{c.Name} is jailed and cannot be moved.");
    if (c.Online) return Detail(409, $"{c.Name} is online; log out before warping.");
    string? zone = body.Dest == "home" ? c.Home : body.Dest is { } d && warps.TryGetValue(d, out var z) ? z : null;
    if (string.IsNullOrEmpty(zone)) return Detail(400, $"Unknown destination '{body.Dest}'.");
    c.Zone = zone;
    return Results.Ok(new { zone });
}));

app.MapPost("/api/launcher/test-server", (Credentials body) =>
    Check(body) is { TestHost: { Length: > 0 } host }
        ? Results.Ok(new { ok = true, host })
        : Detail(401, "This account has no test server access."));

app.Run();

Account? Check(Credentials body) => accounts.FirstOrDefault(a =>
    string.Equals(a.Login, body.Login, StringComparison.OrdinalIgnoreCase) && a.Password == body.Password);

Account? Session(HttpRequest req)
{
    string auth = req.Headers.Authorization.ToString();
    lock (accounts)
        return auth.StartsWith("Bearer ") && sessions.TryGetValue(auth[7..], out var a) ? a
            : req.Cookies["session"] is { } cookie && sessions.TryGetValue(cookie, out a) ? a : null;
}

IResult WithCharacter(HttpRequest req, int id, Func<Character, IResult> act)
{
    if (Session(req) is not { } account) return Detail(401, "Please log in.");
    lock (accounts)
        return account.Characters.FirstOrDefault(c => c.Charid == id) is { } character
            ? act(character)
            : Detail(403, "That character is not on this account.");
}

static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

record Credentials(string? Login, string? Password);
record CharRequest(int Charid, string? Dest);

class AccountsFile { public List<Account> Accounts { get; set; } = []; }

class Account
{
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public string? TestHost { get; set; }
    public List<Character> Characters { get; set; } = [];
}

class Character
{
    public int Charid { get; set; }
    public string Name { get; set; } = "";
    public string MainJob { get; set; } = "";
    public int MainLvl { get; set; }
    public string Zone { get; set; } = "";
    public string Home { get; set; } = "";
    public bool Online { get; set; }
    public bool Jailed { get; set; }
}

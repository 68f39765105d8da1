// Stand-in for the Oven API server: a game's account server is not rebuilt here. It answers the
// routes Oven Launcher calls, with the shapes the launcher checks. Users come from users.json, the
// game manifest from manifest.json plus the files under pack/; tokens, sessions and uploaded skins
// live in memory. The launcher's X-Oven-* device signatures are not checked.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string data = AppContext.BaseDirectory;
var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(data, "users.json")), json)!.ToDictionary(u => u.Username, StringComparer.OrdinalIgnoreCase);
var sessions = new ConcurrentDictionary<string, string>();
var gameSessions = new ConcurrentDictionary<string, string>();
byte[] defaultSkin = File.ReadAllBytes(Path.Combine(data, "steve.png"));
var skins = new ConcurrentDictionary<string, (byte[] Png, string Model, int Revision)>(StringComparer.OrdinalIgnoreCase);

// The manifest's files are the files under pack/, each served by its SHA-256.
string packRoot = Path.Combine(data, "pack");
var packFiles = Directory.EnumerateFiles(packRoot, "*", SearchOption.AllDirectories).ToDictionary(file => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))));
var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "manifest.json")))!.AsObject();
manifest["files"] = new JsonArray(packFiles.Select(file => (JsonNode)new JsonObject
{
    ["path"] = Path.GetRelativePath(packRoot, file.Value).Replace('\\', '/'),
    ["url"] = "api:" + file.Key,
    ["sha256"] = file.Key,
}).ToArray());

static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
static IResult Problem(int status, string detail) => Results.Json(new { detail }, statusCode: status);
string Uuid(string username) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("Oven:" + username.ToLowerInvariant())));
// A user without an upload has the default skin, revision 0, in the model users.json gives.
(byte[]? Png, string Model, int Revision) Skin(User user) => skins.TryGetValue(user.Username, out var uploaded) ? uploaded : (null, user.SkinModel, 0);
object Profile(User user)
{
    var skin = Skin(user);
    return new { id = Uuid(user.Username), username = user.Username, rank = user.Rank, skin_model = skin.Model, skin_revision = skin.Revision.ToString() };
}

app.MapPost("v1/auth/login", (LoginRequest request) =>
{
    if (request.Username == null || !users.TryGetValue(request.Username, out var user) || request.Password != user.Password)
        return Problem(401, "Неверное имя или пароль.");
    string token = NewToken();
    sessions[token] = user.Username;
    return Results.Json(new { access_token = token, user = Profile(user) });
});

// The update check runs before sign-in and sends no token. No launcher release is published.
app.MapGet("v1/launcher/latest", () => Results.NoContent());

// Every other v1 route needs the bearer token of a live session.
var v1 = app.MapGroup("v1").AddEndpointFilter(async (context, next) =>
{
    string header = context.HttpContext.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !sessions.TryGetValue(header[7..], out var name))
        return Problem(401, "Сессия завершилась. Войди снова.");
    context.HttpContext.Items["user"] = users[name];
    context.HttpContext.Items["token"] = header[7..];
    return await next(context);
});
User Current(HttpContext context) => (User)context.Items["user"]!;

v1.MapGet("me", (HttpContext context) => Results.Json(Profile(Current(context))));

v1.MapGet("me/skin", (HttpContext context) =>
{
    var skin = Skin(Current(context));
    context.Response.Headers["X-Skin-Model"] = skin.Model;
    return Results.Bytes(skin.Png ?? defaultSkin, "image/png");
});

v1.MapPut("me/skin", async (HttpContext context, string? model) =>
{
    var user = Current(context);
    if (model is not ("classic" or "slim")) return Problem(400, "Выбери модель Classic или Slim.");
    if (context.Request.ContentType != "image/png" || context.Request.ContentLength > 1024 * 1024) return Problem(400, "Скин должен быть PNG-файлом не больше 1 МБ.");
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    byte[] png = body.ToArray();
    // The size is read from the IHDR chunk, which follows the 8-byte signature.
    bool valid = png.Length <= 1024 * 1024 && png.Length > 24 && png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) && Encoding.ASCII.GetString(png, 12, 4) == "IHDR"
        && System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)) == 64 && System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)) is 64 or 32;
    if (!valid) return Problem(400, "Нужен Minecraft PNG-скин размером 64×64 или 64×32 пикселя.");
    skins.AddOrUpdate(user.Username, (png, model, 1), (_, old) => (png, model, old.Revision + 1));
    return Results.Json(Profile(user));
});

v1.MapPost("auth/logout", (HttpContext context) =>
{
    sessions.TryRemove((string)context.Items["token"]!, out _);
    return Results.NoContent();
});

v1.MapGet("game/manifest", () => Results.Json(manifest));

v1.MapGet("game/files/{sha256}", (string sha256) =>
    packFiles.TryGetValue(sha256, out var file) ? Results.File(file, "application/octet-stream") : Problem(404, "Файл сборки не найден."));

v1.MapPost("game/session", (HttpContext context) =>
{
    var user = Current(context);
    string token = NewToken();
    gameSessions[token] = user.Username;
    return Results.Json(new { access_token = token, uuid = Uuid(user.Username), username = user.Username, auth_server = $"{context.Request.Scheme}://{context.Request.Host}/yggdrasil/" });
});


app.MapGet("yggdrasil/", (HttpContext context) => Results.Json(new
{
    meta = new { serverName = "Oven", implementationName = "Oven stand-in", implementationVersion = "1" },
    skinDomains = new[] { context.Request.Host.Host },
}));

app.MapPost("yggdrasil/authserver/invalidate", (InvalidateRequest request) =>
{
    if (request.AccessToken != null) gameSessions.TryRemove(request.AccessToken, out _);
    return Results.NoContent();
});

app.Run();

record User(string Username, string Password, string Rank, string SkinModel);
record LoginRequest(string? Username, string? Password);
record InvalidateRequest(string? AccessToken);

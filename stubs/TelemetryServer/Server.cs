// Stands in for the IoT telemetry server that TeldaZo.Client talks to: HTTPS with a self-signed
// certificate for localhost (trusted in the CurrentUser Root store while the server runs), users,
// expiring access tokens, refresh tokens, assets with SERVER_SCOPE attributes and timeseries, all in memory.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelemetryServer;

public sealed class Seed
{
    public Dictionary<string, string> Users { get; set; } = new();
    public double TokenSeconds { get; set; } = 900;
    public double RefreshSeconds { get; set; } = 86400;
    public List<SeedAsset> Assets { get; set; } = new();
}

public sealed class SeedAsset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public Dictionary<string, JsonNode?> Attributes { get; set; } = new();
    // key -> samples [{"ts":..,"value":..}]; a read gives the latest one.
    public Dictionary<string, JsonArray> Timeseries { get; set; } = new();
}

public sealed class Server : IDisposable
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly WebApplication _app;
    readonly X509Certificate2 _certificate;
    readonly Dictionary<string, (string User, DateTime Expires)> _access = new(), _refresh = new();

    public Seed State { get; }
    public string Url { get; }

    Server(Seed seed, int port)
    {
        State = seed;
        _certificate = CreateCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(_certificate)));
        _app = builder.Build();
        Map(_app);
        _app.StartAsync().GetAwaiter().GetResult();
        Trust(true);
        Url = "https://localhost:" + new Uri(_app.Urls.First()).Port + "/";
    }

    public static Server Start(Seed seed, int port = 0) => new Server(seed, port);

    public void WaitForShutdown() => _app.WaitForShutdown();

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Trust(false);
        _certificate.Dispose();
    }

    void Map(WebApplication app)
    {
        app.MapPost("/api/auth/login", (JsonObject body) => Locked(() =>
            State.Users.TryGetValue((string?)body["username"] ?? "", out var password) && password == (string?)body["password"]
                ? Tokens((string)body["username"]!)
                : Error(401, 10, "Invalid username or password")));

        app.MapPost("/api/auth/token", (JsonObject body) => Locked(() =>
        {
            string token = (string?)body["refreshToken"] ?? "";
            if (!_refresh.Remove(token, out var entry)) return Error(401, 10, "Invalid refresh token");
            return entry.Expires < DateTime.UtcNow ? Error(401, 11, "Refresh token has expired") : Tokens(entry.User);
        }));

        app.MapGet("/api/assetInfos/all", (HttpRequest request, int pageSize, int page) => Protected(request, () =>
        {
            var items = State.Assets.Skip(page * pageSize).Take(pageSize)
                .Select(a => new { id = new { id = a.Id }, name = a.Name, type = a.Type });
            return Results.Json(new { data = items.ToArray() });
        }));

        const string Asset = "/api/plugins/telemetry/ASSET/{id}";
        app.MapGet(Asset + "/values/attributes/SERVER_SCOPE", (HttpRequest request, string id, string? keys) => Protected(request, id, asset =>
            Results.Json(new JsonArray(Keys(keys).Where(asset.Attributes.ContainsKey)
                .Select(k => (JsonNode?)new JsonObject { ["key"] = k, ["value"] = asset.Attributes[k]?.DeepClone() }).ToArray()))));

        app.MapGet(Asset + "/values/timeseries", (HttpRequest request, string id, string? keys) => Protected(request, id, asset =>
        {
            var result = new JsonObject();
            foreach (string k in Keys(keys))
            {
                var latest = asset.Timeseries.GetValueOrDefault(k)?.MaxBy(s => (long?)s?["ts"] ?? 0);
                if (latest != null) result[k] = new JsonArray(latest.DeepClone());
            }
            return Results.Json(result);
        }));

        app.MapPost(Asset + "/attributes/SERVER_SCOPE", (HttpRequest request, string id, JsonObject body) => Protected(request, id, asset =>
        {
            foreach (var (k, v) in body) asset.Attributes[k] = v?.DeepClone();
            return Results.Ok();
        }));
    }

    IResult Locked(Func<IResult> answer)
    {
        lock (State) return answer();
    }

    IResult Protected(HttpRequest request, Func<IResult> answer) => Locked(() =>
    {
        string header = request.Headers["X-Authorization"].ToString();
        if (!header.StartsWith("Bearer ") || !_access.TryGetValue(header[7..], out var entry)) return Error(401, 10, "Authentication failed");
        return entry.Expires < DateTime.UtcNow ? Error(401, 11, "Token has expired") : answer();
    });

    IResult Protected(HttpRequest request, string id, Func<SeedAsset, IResult> answer) => Protected(request, () =>
        State.Assets.FirstOrDefault(a => a.Id == id) is { } asset ? answer(asset) : Error(404, 32, "Asset not found"));

    IResult Tokens(string user)
    {
        string token = Guid.NewGuid().ToString("N"), refreshToken = Guid.NewGuid().ToString("N");
        _access[token] = (user, DateTime.UtcNow.AddSeconds(State.TokenSeconds));
        _refresh[refreshToken] = (user, DateTime.UtcNow.AddSeconds(State.RefreshSeconds));
        return Results.Json(new { token, refreshToken });
    }

    static IResult Error(int status, int errorCode, string message) =>
        Results.Json(new { errorCode, message }, statusCode: status);

    static IEnumerable<string> Keys(string? keys) => (keys ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

    static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    // The client builds its own HttpClient, so the certificate is trusted in the CurrentUser Root store for the run.
    void Trust(bool add)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var publicOnly = X509CertificateLoader.LoadCertificate(_certificate.RawData);
        if (add) store.Add(publicOnly);
        else store.Remove(publicOnly);
    }
}

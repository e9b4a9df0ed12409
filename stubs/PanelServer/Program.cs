// Stand-in for the ElneZo panel backend, which can't be had here. It serves what the tray agent
// calls: the handshake and identify API, the update-events telemetry endpoint and the update
// downloads. It listens on 127.0.0.1 only, over HTTPS with a self-signed certificate that it
// writes as PEM so a client on this machine can trust it through SSL_CERT_FILE.
//
// Settings (command line "--Key value" or environment):
//   Port          port to listen on; 0 picks a free one (default 0)
//   DevicesFile   device data (default devices.json beside the program)
//   DownloadsDir  folder served under /downloads/ (default ./downloads)
//   EventsFile    file that update events are appended to (default ./update-events.log)
//   CertPath      where the certificate is written as PEM (default ./panel-cert.pem)
//   UrlFile       optional: the listening URL is written there once the server is up
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var port = int.Parse(cfg["Port"] ?? "0");
var devicesFile = Path.GetFullPath(cfg["DevicesFile"] ?? Path.Combine(AppContext.BaseDirectory, "devices.json"));
var downloadsDir = Path.GetFullPath(cfg["DownloadsDir"] ?? "downloads");
var eventsFile = Path.GetFullPath(cfg["EventsFile"] ?? "update-events.log");
var certPath = Path.GetFullPath(cfg["CertPath"] ?? "panel-cert.pem");
Directory.CreateDirectory(downloadsDir);

var cert = CreateCertificate();
File.WriteAllText(certPath, cert.ExportCertificatePem());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert)));

var app = builder.Build();
var devices = JsonNode.Parse(File.ReadAllText(devicesFile))!.AsArray();
var tokens = new ConcurrentDictionary<string, (string InstallationId, DateTime ExpiresUtc)>();
var eventsLock = new object();
const int TokenSeconds = 300;

app.MapPost("/api/supportassist/handshake", async (HttpRequest req) =>
{
    var body = await ReadBodyAsync(req);
    var installationId = Str(body, "installation_id");
    var returnUrl = Str(body, "return_url");
    if (!Guid.TryParse(installationId, out _))
        return Results.Json(new { ok = false, error = "installation_id must be a GUID" }, statusCode: 400);
    if (!Uri.TryCreate(returnUrl, UriKind.Absolute, out var ret) || ret.Scheme != Uri.UriSchemeHttps)
        return Results.Json(new { ok = false, error = "return_url must be an absolute https URL" }, statusCode: 400);

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    tokens[token] = (installationId!, DateTime.UtcNow.AddSeconds(TokenSeconds));
    return Results.Json(new { ok = true, token, expires_in = TokenSeconds });
});

app.MapPost("/api/supportassist/identify", async (HttpRequest req) =>
{
    var body = await ReadBodyAsync(req);
    var token = Str(body, "token");
    if (token != null)
    {
        // A token must be one this server issued, unexpired, for the same installation.
        if (!tokens.TryGetValue(token, out var issued) || issued.ExpiresUtc < DateTime.UtcNow
            || !string.Equals(issued.InstallationId, Str(body, "installation_id"), StringComparison.OrdinalIgnoreCase))
            return Results.Json(new { ok = false, status = "error", message = "invalid or expired token" }, statusCode: 401);
    }

    var device = Find("uuid", Str(body, "uuid")) ?? Find("service_tag", Str(body, "service_tag"));
    if (device == null)
        return Results.Json(new { ok = true, status = "unsupported", message = "This application is only for ElneZo devices." });

    var found = device.DeepClone().AsObject();
    found.Remove("uuid");
    found["ok"] = true;
    found["status"] = "supported";
    return Results.Json(found);
});

app.MapPost("/api/supportassist/update-events", async (HttpRequest req) =>
{
    using var reader = new StreamReader(req.Body);
    var line = (await reader.ReadToEndAsync()).ReplaceLineEndings(" ");
    lock (eventsLock) File.AppendAllText(eventsFile, line + Environment.NewLine);
    return Results.NoContent();
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(downloadsDir),
    RequestPath = "/downloads",
    ServeUnknownFileTypes = true
});

await app.StartAsync();
var url = $"https://127.0.0.1:{new Uri(app.Urls.First()).Port}";
Console.WriteLine($"Panel stand-in listening on {url} (certificate: {certPath})");
if (cfg["UrlFile"] is { Length: > 0 } urlFile) File.WriteAllText(urlFile, url);
await app.WaitForShutdownAsync();

JsonNode? Find(string key, string? value) =>
    string.IsNullOrWhiteSpace(value) ? null
        : devices.FirstOrDefault(d => string.Equals((string?)d?[key], value.Trim(), StringComparison.OrdinalIgnoreCase));

static string? Str(JsonObject? body, string key) =>
    body?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

static async Task<JsonObject?> ReadBodyAsync(HttpRequest req)
{
    try { return (await JsonNode.ParseAsync(req.Body)) as JsonObject; }
    catch (JsonException) { return null; }
}

static X509Certificate2 CreateCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    request.CertificateExtensions.Add(san.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    // Reloaded from PFX so Kestrel gets a certificate whose private key it can use on every platform.
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
}

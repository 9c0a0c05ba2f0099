// Stand-in for the Nightwatch VPN enrolment service (HTTPS, POST /v1/enroll and /v1/renew), which
// can't be had here. It runs on loopback with its own TLS key, whose SHA-256 pin the caller hands to
// the client, and signs each CSR with its own CA.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CoopServers;

public sealed class VpnEnrolmentService : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly X509Certificate2 _tls;
    private readonly X509Certificate2 _ca;
    private readonly ECDsa _caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Dictionary<string, X509Certificate2> _installs = new();
    private readonly List<DateTimeOffset> _enrolments = new();
    private readonly int _enrolLimit;

    /// <summary>The port it listens on, 127.0.0.1 only: the one the caller chose.</summary>
    public int Port { get; }
    /// <summary>Lowercase hex SHA-256 of the TLS certificate's public key (SubjectPublicKeyInfo).</summary>
    public string Pin { get; }
    /// <summary>Requests answered, by path.</summary>
    public List<string> Requests { get; } = new();
    /// <summary>The certificates issued, newest last.</summary>
    public List<X509Certificate2> Issued { get; } = new();

    /// <param name="enrolLimit">Enrolments allowed per hour before 429 answers.</param>
    public VpnEnrolmentService(int port, int enrolLimit = 5)
    {
        _enrolLimit = enrolLimit;
        using (var tlsKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            var request = new CertificateRequest("CN=localhost", tlsKey, HashAlgorithmName.SHA256);
            _tls = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        }
        Pin = Convert.ToHexString(SHA256.HashData(_tls.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
        var caRequest = new CertificateRequest("CN=Nightwatch stand-in CA", _caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(_tls)));
        _app = builder.Build();
        // Mapped as request delegates that run the answer: a handler taking only the context would
        // otherwise be taken for one itself and its answer dropped.
        _app.MapPost("/v1/enroll", async context => await (await Enrol(context)).ExecuteAsync(context));
        _app.MapPost("/v1/renew", async context => await (await Renew(context)).ExecuteAsync(context));
        _app.StartAsync().GetAwaiter().GetResult();
        Port = port;
    }

    private async Task<IResult> Enrol(HttpContext context)
    {
        var body = await Read(context);
        lock (_enrolments)
        {
            Requests.Add("/v1/enroll");
            var now = DateTimeOffset.UtcNow;
            _enrolments.RemoveAll(t => now - t > TimeSpan.FromHours(1));
            if (_enrolments.Count >= _enrolLimit)
            {
                var wait = (int)Math.Ceiling((_enrolments[0].AddHours(1) - now).TotalSeconds);
                context.Response.Headers.RetryAfter = wait.ToString();
                return Results.Text($"too many sign-ups, {wait / 60 + 1} minutes left", statusCode: 429);
            }
            _enrolments.Add(now);
        }
        return Issue(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), body?["csr"]?.GetValue<string>());
    }

    private async Task<IResult> Renew(HttpContext context)
    {
        var body = await Read(context);
        lock (_enrolments) Requests.Add("/v1/renew");
        string? id = body?["install_id"]?.GetValue<string>(), csr = body?["csr"]?.GetValue<string>(),
            signature = body?["signature"]?.GetValue<string>();
        long timestamp = body?["timestamp"]?.GetValue<long>() ?? 0;
        X509Certificate2? old;
        lock (_installs) _installs.TryGetValue(id ?? "", out old);
        if (old is null || csr is null || signature is null) return Results.Text("unknown install", statusCode: 403);
        // The message the client signs: a fixed tag, the install, the CSR's SHA-256 and the time.
        var message = "nwsign-renew-v1\n" + id + "\n"
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(csr))).ToLowerInvariant() + "\n" + timestamp;
        using var key = old.GetECDsaPublicKey()!;
        bool good;
        try
        {
            good = key.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (FormatException) { good = false; }
        return good ? Issue(id!, csr) : Results.Text("bad signature", statusCode: 403);
    }

    /// <summary>A certificate for the CSR's key, signed by the CA, with the rest of what a client
    /// needs to connect.</summary>
    private IResult Issue(string installId, string? csrPem)
    {
        CertificateRequest request;
        try { request = CertificateRequest.LoadSigningRequestPem(csrPem ?? "", HashAlgorithmName.SHA256); }
        catch (CryptographicException) { return Results.Text("bad csr", statusCode: 400); }
        var now = DateTimeOffset.UtcNow;
        var cert = request.Create(_ca, now.AddMinutes(-5), now.AddDays(30), RandomNumberGenerator.GetBytes(12));
        lock (_installs)
        {
            _installs[installId] = cert;
            Issued.Add(cert);
        }
        var reply = new JsonObject
        {
            ["install_id"] = installId,
            ["cert"] = cert.ExportCertificatePem(),
            ["ca_bundle"] = _ca.ExportCertificatePem(),
            ["profile"] = $"client\ndev tun\nproto udp\nremote 127.0.0.1 1194\nverify-x509-name \"{_ca.GetNameInfo(X509NameType.SimpleName, false)}\" name\n",
            ["tls_crypt_v2_client_key"] = "-----BEGIN OpenVPN tls-crypt-v2 client key-----\n"
                + Convert.ToBase64String(RandomNumberGenerator.GetBytes(96)) + "\n-----END OpenVPN tls-crypt-v2 client key-----\n",
            ["expires"] = now.AddDays(30).ToUnixTimeSeconds(),
            ["renew_after"] = now.AddDays(20).ToUnixTimeSeconds(),
        };
        return new Answer(reply.ToJsonString(), now.ToUnixTimeSeconds());
    }

    private static async Task<JsonNode?> Read(HttpContext context)
    {
        try { return await JsonNode.ParseAsync(context.Request.Body); }
        catch (JsonException) { return null; }
    }

    /// <summary>A JSON reply that also carries the server's clock.</summary>
    private sealed class Answer(string json, long time) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            context.Response.Headers["X-Nightwatch-Time"] = time.ToString();
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(json);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        _caKey.Dispose();
    }
}

using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BloodborneLauncher.Core;
using CoopServers;
using Xunit;

namespace BloodborneLauncher.Tests;

/// <summary>The co-op jobs against the stand-ins for the VPN enrolment service and the VPN lobby, on loopback.</summary>
public class CoopServerTests
{
    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port. The listener is read and stopped at
    /// once, so the service can then bind that number itself.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task APinThatDoesNotMatchIsRefusedAsPinMismatchBeforeAnythingIsSent()
    {
        await using var service = new VpnEnrolmentService(FreePort());
        // The pin is not the service's own, so the client must reject the server certificate. The
        // empty Requests list shows this happens during the TLS check, before any HTTP request
        // arrives.
        var wrong = new VpnEndpoint("127.0.0.1", service.Port, new string('0', 64));
        var e = await Assert.ThrowsAsync<VpnException>(() => NightwatchVpn.EnrollAsync(wrong, TestEnv.NewDir("vpn")));
        Assert.Equal(VpnFailure.PinMismatch, e.Failure);
        Assert.Empty(service.Requests);
    }

    [Fact]
    public async Task EnrolmentReachesTheService_StopsAtTheWindowsOnlyKeyProtection_AndATooSoonSecondIsRateLimited()
    {
        // enrolLimit 1 lets exactly one enrolment through, so the second call below must be
        // refused.
        await using var service = new VpnEnrolmentService(FreePort(), enrolLimit: 1);
        var endpoint = new VpnEndpoint("127.0.0.1", service.Port, service.Pin);
        var dir = TestEnv.NewDir("vpn");
        // The key is stored under DPAPI (crypt32), which only Windows has: there the install is saved.
        var first = await Record.ExceptionAsync(() => NightwatchVpn.EnrollAsync(endpoint, dir));
        if (OperatingSystem.IsWindows()) Assert.Null(first);
        else
        {
            Assert.IsType<DllNotFoundException>(first);
            Assert.Null(NightwatchVpn.Load(dir));
        }
        // On both branches the service has issued exactly one certificate. So the certificate
        // arrives before the key-protection step that fails off Windows, and that failure only
        // keeps the install from being saved.
        Assert.Equal("CN=nwvpn", Assert.Single(service.Issued).Subject);

        var limited = await Assert.ThrowsAsync<VpnException>(() => NightwatchVpn.EnrollAsync(endpoint, dir));
        Assert.Equal(VpnFailure.RateLimited, limited.Failure);
        // A range rather than an exact value, so the time that passes between the two calls cannot
        // make the check fail.
        Assert.InRange(limited.RetryAfterSeconds, 3000, 3600);
    }

    /// <summary>RenewAsync reads the old key through DPAPI first, which only Windows has; so this posts
    /// what it posts, made by the program's own VpnKey and RenewMessage, over a pinned channel.</summary>
    [Fact]
    public async Task CertificatesMatchTheirKeys_ARenewalSignedByTheOldKeyIsAccepted_AndABadSignatureRefused_AroundTheWindowsOnlyKeyStore()
    {
        await using var service = new VpnEnrolmentService(FreePort());
        // The handler accepts the server only when NightwatchVpn.PinMatches agrees with the
        // service's pin, the same check the launcher's own client makes.
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => NightwatchVpn.PinMatches(cert, service.Pin),
        };
        using var client = new HttpClient(handler) { BaseAddress = new Uri(new VpnEndpoint("127.0.0.1", service.Port, service.Pin).BaseUrl) };

        var (key, csr) = VpnKey.New();
        var enrolled = await Post(client, "/v1/enroll", new { csr });
        string id = enrolled.GetProperty("install_id").GetString()!;
        Assert.True(Matches(enrolled, key!));
        Assert.True(enrolled.GetProperty("renew_after").GetInt64() < enrolled.GetProperty("expires").GetInt64());

        var (newKey, newCsr) = VpnKey.New();
        long timestamp = NightwatchVpn.Now;
        // The signed text comes from RenewMessage over the install id, the new CSR and one shared
        // timestamp, so the two renewals below differ only in the key that signs.
        byte[] Signed(string by) => VpnKey.Sign(by, Encoding.UTF8.GetBytes(NightwatchVpn.RenewMessage(id, newCsr!, timestamp)));
        object Renewal(string by) => new { install_id = id, csr = newCsr, timestamp, signature = Convert.ToBase64String(Signed(by)) };

        // Signed with the new key instead of the enrolled one, which gives 403. This is tried
        // first, while the install is still bound to the first key.
        var refused = await client.PostAsJsonAsync("/v1/renew", Renewal(newKey!));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        var renewed = await Post(client, "/v1/renew", Renewal(key!));
        Assert.Equal(id, renewed.GetProperty("install_id").GetString());
        Assert.True(Matches(renewed, newKey!));
    }

    private static async Task<JsonElement> Post(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        // Clone gives an element that stays valid on its own, apart from the document it was
        // parsed from.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).Clone();
    }

    private static bool Matches(JsonElement reply, string keyPem)
    {
        using var cert = X509Certificate2.CreateFromPem(reply.GetProperty("cert").GetString());
        using var key = ECDsa.Create();
        key.ImportFromPem(keyPem);
        // A certificate matches a key when their DER SubjectPublicKeyInfo bytes are equal, byte
        // for byte.
        return cert.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo());
    }

    [Fact]
    public void TheLobbysPartiesAreFetchedPageByPageAndListedAsThePageShowsThem()
    {
        // The hunters and the extra parties carry this build, which starts with the 1.4.0 prefix
        // passed to LobbyListRules below. "oldbuild" carries another string.
        var build = PartyDiscovery.BuildPrefix("1.4.0") + "release";
        var parties = new List<LobbyParty>();
        for (int i = 0; i < 10; i++)
            parties.Add(new LobbyParty($"hunter{i:00}", IPAddress.Parse("10.8.0." + (10 + i)), 9307, i % 4, 3, build));
        parties.Add(new LobbyParty("oldbuild", IPAddress.Parse("10.8.0.40"), 9307, 1, 4, "nightwatch-coop-1.3.0-x"));
        parties.Add(new LobbyParty("locked", IPAddress.Parse("10.8.0.41"), 9307, 1, 4, build, Password: true,
            Mods: "nocturne@2.1", Rules: true, RuleFlags: 8, Insight: 1));
        parties.Add(new LobbyParty("mine", IPAddress.Parse("10.8.0.42"), 9307, 1, 4, build, Own: true));
        using var lobby = new VpnLobbyServer(parties, pageSize: 5);

        var games = VpnLobby.Fetch(lobby.EndPoint, null, 2000);
        Assert.NotNull(games);
        Assert.Equal(parties.Count, games!.Count);
        // Offsets 0, 5 and 10 give pages of 5, 5 and 3. Mods are sent only at reply level 3 or
        // above, and rules only at level 4. So all three requests were type 14, with no retry at a
        // lower level.
        Assert.Equal(3, lobby.Requests.Count);   // 13 parties in pages of 5
        var locked = games.Single(g => g.Name == "locked");
        Assert.Equal("nocturne@2.1", locked.Mods);
        // The server sent the rule byte as 0x80 | 8 = 0x88 and the insight byte as 1. Fetch turns
        // these into the named rule values checked here.
        Assert.Equal("immediate", locked.Rules!["BB_PARTY_START"]);
        Assert.Equal("full", locked.Rules["BB_PARTY_GUEST_INSIGHT"]);

        // The page's own rows: not our own party; then full, wrong-build and password games hidden.
        var rows = VpnLobby.Rows(games);
        // "mine" was sent with the Own bit (2) set in its flag byte, and Rows leaves it out, so 12
        // rows remain.
        Assert.DoesNotContain(rows, g => g.Name == "mine");
        var (shown, fetched, hidden) = LobbyListRules.Apply(rows, PartyDiscovery.BuildPrefix("1.4.0"), true, true, true);
        Assert.Equal(rows.Count, fetched);
        // Of the 12 rows, 4 are hidden: hunter03 and hunter07 as full, oldbuild for its build and
        // locked for its password. That leaves 8 shown, and fetched counts all 12.
        Assert.Equal(4, hidden);   // hunter03 and hunter07 full, oldbuild, locked
        Assert.All(shown, g => Assert.True(g.Players < g.Max && !g.Password));
    }
}

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace BloodborneLauncher.Core;

public readonly record struct VpnIdleState(
    bool Enabled, bool Wanted, bool Owned, bool Up, bool Busy,
    bool GameRunning, bool WindowActive, DateTime? InactiveSince,
    TimeSpan IdleAfter, DateTime Now);

/// <summary>
/// The tunnel follows the game instead of staying up all day: any explicit trigger brings it up,
/// and a tunnel we started goes down once the game is closed and the window has been inactive
/// for the idle period.
/// </summary>
public static class VpnIdle
{
    public static readonly TimeSpan DefaultIdle = TimeSpan.FromMinutes(10);
    /// <summary>How long Play holds before launching, so the tunnel can finish coming up.</summary>
    public static readonly TimeSpan PlayWait = TimeSpan.FromSeconds(15);

    public static VpnIdleAction Decide(in VpnIdleState s, VpnIdleTrigger trigger)
    {
        // Disabled, unwanted or mid-operation states do nothing, even when an explicit trigger
        // arrives.
        if (!s.Enabled || !s.Wanted || s.Busy)
            return VpnIdleAction.None;

        // While down, only a non-default trigger connects. Idle checks never bring the tunnel up
        // on their own.
        if (!s.Up)
            return trigger != default
                ? VpnIdleAction.Connect
                : VpnIdleAction.None;

        // While up, a trigger never disconnects. Only a tunnel this launcher owns is taken down,
        // and only with the game closed, the window inactive and an inactive-since time recorded.
        if (trigger != default || !s.Owned ||
            s.GameRunning || s.WindowActive || s.InactiveSince is not { } since)
            return VpnIdleAction.None;

        // The boundary counts: with IdleAfter at 10 minutes, 10:00 inactive disconnects and 9:59
        // does not.
        return s.Now - since >= s.IdleAfter ? VpnIdleAction.Disconnect : VpnIdleAction.None;
    }

    /// <summary>
    /// "30" gives 30 minutes. Null, non-numeric, "0" or "241" fall back to the 10-minute default.
    /// </summary>
    public static TimeSpan IdleAfter(string? minutes) =>
        int.TryParse(minutes, out var m) && m is >= 1 and <= 240
            ? TimeSpan.FromMinutes(m) : DefaultIdle;
}

/// <summary>
/// The VPN key pair and its certificate request: NIST P-256, signed with SHA-256. Keys are made and
/// used either through the OS or through BouncyCastle.
/// </summary>
public static class VpnKey
{
    /// <summary>
    /// BB_VPN_KEYS=managed or BB_VPN_KEYS=cng forces a path; otherwise BouncyCastle is used under Wine
    /// and the OS everywhere else.
    /// </summary>
    public static bool Managed => Environment.GetEnvironmentVariable("BB_VPN_KEYS") switch
    {
        "managed" => true,
        "cng" => false,
        _ => WineHost.IsWine
    };

    /// <summary>
    /// Both paths return the private key and the certificate request as PEM text.
    /// </summary>
    public static (string? Key, string? Csr) New() => Managed ? NewManaged() : NewCng();

    public static byte[] Sign(string keyPem, byte[] data) =>
        Managed ? SignManaged(keyPem, data) : SignCng(keyPem, data);

    private static (string? Key, string? Csr) NewCng()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=nwvpn", key, HashAlgorithmName.SHA256);
        return (key.ExportECPrivateKeyPem(), req.CreateSigningRequestPem());
    }

    private static byte[] SignCng(string keyPem, byte[] data)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(keyPem);
        // This is DER-encoded ECDSA, the same form BouncyCastle's SHA256withECDSA signer produces,
        // so both paths emit one signature format.
        return key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    private static (string? Key, string? Csr) NewManaged()
    {
        var curve = SecNamedCurves.GetByName("secp256r1");
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(
            new ECNamedDomainParameters(SecObjectIdentifiers.SecP256r1, curve), new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var csr = new Pkcs10CertificationRequest(
            new Asn1SignatureFactory("SHA256withECDSA", pair.Private),
            new X509Name("CN=nwvpn"), pair.Public, new DerSet());
        return (Pem(pair.Private), Pem(csr));
    }

    private static byte[] SignManaged(string keyPem, byte[] data)
    {
        using var reader = new StringReader(keyPem);
        // Anything the reader does not return as an EC key pair is rejected with
        // CryptographicException.
        var key = (new PemReader(reader).ReadObject() as AsymmetricCipherKeyPair)?.Private
                  as ECPrivateKeyParameters
                  ?? throw new CryptographicException("not an EC private key");
        var signer = SignerUtilities.GetSigner("SHA256withECDSA");
        signer.Init(forSigning: true, key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    private static string Pem(object value)
    {
        // This fixes PEM line endings to "\n" whatever the host OS.
        var sw = new StringWriter { NewLine = "\n" };
        var pw = new PemWriter(sw);
        pw.WriteObject(value);
        // The writer must be flushed before the StringWriter is read, or the PEM can come out
        // incomplete.
        pw.Writer.Flush();
        return sw.ToString();
    }
}

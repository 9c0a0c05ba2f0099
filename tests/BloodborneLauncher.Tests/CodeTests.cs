/*
 * Checks the launcher's two shareable codes. A world code made from a seed and options must decode
 * to the same values, and must fail its check after one symbol changes. An invite code written to
 * party_code.txt must read back unchanged. A party secret file that fails to parse must be
 * replaced by a new secret.
 */
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class CodeTests
{
    [Fact]
    public void WorldCodeRoundTripsAndRefusesATypo()
    {
        var options = WorldCode.Defaults();
        options["boss_swap"] = 1L;
        options["enemy_chance"] = 15L;
        var code = WorldCode.Encode(123456u, options);
        Assert.NotNull(code);

        var decoded = WorldCode.Decode(code!);
        Assert.Equal(WorldCodeKind.Ok, decoded.Kind);
        Assert.Equal(123456u, decoded.Seed);
        Assert.Equal(1L, decoded.Options!["boss_swap"]);
        Assert.Equal(WorldCode.Encode(decoded.Seed, decoded.Options), code);

        // One symbol changed: the check must refuse it.
        int at = code!.Length - 2;
        // Flips the second-to-last symbol: a '0' becomes '1' and any other symbol becomes '0', so
        // the string always differs from the code in exactly one place.
        var typo = code[..at] + (code[at] == '0' ? '1' : '0') + code[(at + 1)..];
        Assert.Equal(WorldCodeKind.Bad, WorldCode.Decode(typo).Kind);
    }

    [Fact]
    public void InviteCodeIsWrittenAndReadBackAndABadSecretIsRenewed()
    {
        var user = TestEnv.NewDir("user");
        var secret = PartyCodes.HostSecret(user, password: false, save: true);
        // The stored secret is read back as the same bytes.
        Assert.Equal(secret, PartyCodes.HostSecret(user, password: false, save: false));

        var internet = PartyCodes.Encode(false, false, [203, 0, 113, 7], 9307, secret);
        var lan = PartyCodes.Encode(true, false, [192, 168, 1, 20], 9400, secret);
        Assert.StartsWith("BBP3-", internet);
        // Only the last address byte differs from the call above, so an equal result would mean
        // the address is not carried in the code.
        Assert.NotEqual(internet, PartyCodes.Encode(false, false, [203, 0, 113, 8], 9307, secret));
        File.WriteAllText(Path.Combine(user, "party_code.txt"), $"internet={internet}\nlan={lan}\n");
        Assert.Equal((internet, lan), PartyCodes.ReadFile(user));

        // A damaged secret is no secret: it is refused and a new one takes its place.
        File.WriteAllText(Path.Combine(user, "party_secret.txt"), "zz" + new string('0', 14));
        Assert.Null(PartyCodes.ParseSecret(File.ReadAllText(Path.Combine(user, "party_secret.txt"))));
        // With save false, HostSecret now gives a secret that differs from the stored one, so the
        // unparsable file was not used.
        Assert.NotEqual(secret, PartyCodes.HostSecret(user, password: false, save: false));
    }
}

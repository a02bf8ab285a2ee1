/*
 * Checks the device identity pieces. WireGuard key pairs are checked with BouncyCastle's X25519,
 * DeviceStore is saved to disk and loaded back, and Reality cycles its TLS fingerprint list by a
 * variant index.
 */
using MiroNor.App.Services;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace MiroNor.Tests;

public class DeviceTests
{
    [Fact]
    public void Keys_are_curve25519_pairs()
    {
        var (priv, pub) = WireGuardKeys.Generate();
        // The private half decodes from base64, and the public key derived from it must equal the
        // generated public half exactly.
        var key = new X25519PrivateKeyParameters(Convert.FromBase64String(priv));
        Assert.Equal(pub, Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()));

        var (priv2, pub2) = WireGuardKeys.Generate();
        Assert.NotEqual(pub, pub2);
        // Runs X25519 with one side's private key and the other side's public key into a 32-byte
        // secret. The secret must come out the same in both directions, which shows the two pairs
        // are valid Diffie-Hellman keys.
        byte[] Agree(string mine, string theirs)
        {
            var a = new X25519Agreement();
            a.Init(new X25519PrivateKeyParameters(Convert.FromBase64String(mine)));
            var secret = new byte[32];
            a.CalculateAgreement(new X25519PublicKeyParameters(Convert.FromBase64String(theirs)), secret, 0);
            return secret;
        }
        Assert.Equal(Agree(priv, pub2), Agree(priv2, pub));
    }

    [Fact]
    public void Device_store_is_empty_until_saved()
    {
        // Deleting first means a file left behind by an earlier run can't make Load return
        // something.
        DeviceStore.Delete();
        Assert.Null(DeviceStore.Load());
        DeviceStore.Save(new DeviceIdentity { DeviceId = "d1", PublicKey = "p", PrivateKey = "k", LastServerId = "de-1" });
        Assert.Equal("de-1", DeviceStore.Load()!.LastServerId);
        DeviceStore.Delete();
    }

    [Fact]
    public void Fingerprint_variant_wraps_around_the_list()
    {
        var r = new Reality { Fingerprints = { "chrome", "firefox", "safari" } };
        Assert.Equal(3, r.VariantCount);
        // The index wraps around the list count. 4 over three entries gives index 1, which is
        // firefox. -1 gives the last entry, which is safari.
        r.ApplyVariant(4);
        Assert.Equal("firefox", r.Fingerprint);
        r.ApplyVariant(-1);
        Assert.Equal("safari", r.Fingerprint);

        // With no Fingerprints list, the single Fingerprint counts as one variant, and any index
        // keeps it.
        var single = new Reality { Fingerprint = "edge" };
        single.ApplyVariant(7);
        Assert.Equal("edge", single.Fingerprint);
        Assert.Equal(1, single.VariantCount);
    }
}

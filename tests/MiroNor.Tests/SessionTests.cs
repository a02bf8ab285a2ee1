using MiroNor.App.Services;
using Xunit;
using static MiroNor.Tests.StandIn;

namespace MiroNor.Tests;

public class SessionTests
{
    [Fact]
    public async Task Register_then_verify_signs_in_and_links_the_device()
    {
        // An address built from a fresh Guid keeps each run's account unique on the shared
        // backend.
        var email = $"s{Guid.NewGuid():N}@t.example";
        // Registration only asks for verification, and a wrong code is rejected with an
        // AuthException.
        Assert.True((await Auth.RegisterAsync(email, "secret1")).NeedVerify);
        await Assert.ThrowsAsync<AuthException>(() => Auth.VerifyAsync(email, "000000"));
        var device = await NewDeviceAsync();
        // The device is stored locally before sign-in. GetMeAsync below must then list exactly
        // this device for the account.
        DeviceStore.Save(new DeviceIdentity { DeviceId = device });

        int changes = 0;
        Action onChange = () => changes++;
        Session.Changed += onChange;
        try
        {
            await Session.SignInAsync(await Auth.VerifyAsync(email, State.LastCode(email, "verify")));
            Assert.True(Session.SignedIn);
            Assert.Equal(email, Session.Account!.Email);
            // A new account starts at level 1, and signing in raises Changed.
            Assert.Equal(1, Session.Level!.Level);
            Assert.True(changes > 0);
            var token = await Session.GetValidAccessTokenAsync();
            Assert.Equal(device, Assert.Single((await Auth.GetMeAsync(token!)).Devices).Id);
        }
        finally
        {
            Session.Changed -= onChange;
            await Session.SignOutAsync();
            DeviceStore.Delete();
        }
    }

    [Fact]
    public async Task Wrong_password_leaves_the_session_signed_out()
    {
        var (email, _) = await NewAccountAsync();
        await Assert.ThrowsAsync<AuthException>(() => Auth.LoginAsync(email, "wrong-pass"));
        // A failed login leaves Session untouched: still signed out, with no token.
        Assert.False(Session.SignedIn);
        Assert.Null(await Session.GetValidAccessTokenAsync());
    }

    [Fact]
    public async Task Expiring_token_refreshes_restores_from_disk_and_sign_out_revokes()
    {
        State.AccessTtl = TimeSpan.FromSeconds(10);   // within the client's 30 s margin: refreshed on use
        try
        {
            var (_, auth) = await NewAccountAsync();
            await Session.SignInAsync(auth);
            // Because the 10 s lifetime is inside the margin, this first call already refreshes.
            // The token returned therefore differs from the one that sign-in produced.
            var fresh = await Session.GetValidAccessTokenAsync();
            Assert.NotEqual(auth.AccessToken, fresh);
            Assert.NotNull(fresh);

            // Sign-in saved the session, so it restores from disk. After sign-out there is nothing
            // left to restore.
            Assert.True(await Session.TryRestoreAsync());
            Assert.True(Session.SignedIn);

            await Session.SignOutAsync();
            Assert.False(Session.SignedIn);
            Assert.False(await Session.TryRestoreAsync());
        }
        finally { State.AccessTtl = TimeSpan.FromMinutes(15); }
    }

    [Fact]
    public async Task Saved_session_restored_with_the_server_down_keeps_its_account()
    {
        var (email, auth) = await NewAccountAsync();
        await Session.SignInAsync(auth);
        // XDG_DATA_HOME points at the temporary folder that StandIn creates.
        var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "MiroNor", "session.json");
        var saved = File.ReadAllText(file);
        await Session.SignOutAsync();
        File.WriteAllText(file, saved);   // as at the next start

        int changes = 0;
        Action onChange = () => changes++;
        Session.Changed += onChange;
        try
        {
            await WhileDownAsync(async () =>
            {
                Assert.True(await Session.TryRestoreAsync());   // /api/me unreachable
                Assert.True(Session.SignedIn);
                // The account comes back from the saved file even though the server can't be
                // reached, and Changed still fires.
                Assert.Equal(email, Session.Account?.Email);
                Assert.True(changes > 0);
            });
        }
        finally
        {
            Session.Changed -= onChange;
            await Session.SignOutAsync();
        }
    }

    [Fact]
    public async Task Effective_access_follows_the_server_and_reports_when_it_is_down()
    {
        var device = await NewDeviceAsync();
        // A true result means the server answered. A new device has no access yet but is eligible
        // for the intro offer.
        Assert.True(await Session.RefreshEffectiveAsync(device));
        Assert.False(Session.HasAccess);
        Assert.True(Session.Intro.Eligible);

        // Grants the device a "month" plan on the backend; the next refresh picks it up.
        State.Grant(device, "month");
        Assert.True(await Session.RefreshEffectiveAsync(device));
        Assert.True(Session.HasAccess);

        // With the server stopped, the refresh reports false instead of throwing.
        await WhileDownAsync(async () => Assert.False(await Session.RefreshEffectiveAsync(device)));
    }
}

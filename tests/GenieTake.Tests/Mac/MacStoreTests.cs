using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using GenieTake.Mac;
using GenieTake.Tests.ViewModels;

namespace GenieTake.Tests.Mac;

/// <summary>What the Mac keeps for the program: the clipboard's pictures, the sign-in in the keychain and the login item.</summary>
[Collection(MacHostCollection.Name)]
public sealed class MacStoreTests(MacHost host)
{
    [Fact]
    public async Task A_copied_photo_pastes_back_the_same_pixels()
    {
        var bgra = new byte[8 * 6 * 4];
        for (var i = 0; i < bgra.Length; i += 4)
            (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]) = ((byte)(i * 3), (byte)(i * 5), (byte)(255 - i), 255);
        var imaging = new MacPhotoImaging();

        var version = await imaging.CopyToClipboardAsync(new PhotoPixels(bgra, 8, 6));
        var pasted = await imaging.ReadClipboardAsync();

        Assert.Equal(version, imaging.ClipboardVersion);
        Assert.NotNull(pasted);
        Assert.Equal((8, 6), (pasted.Width, pasted.Height));
        Assert.Equal(bgra, pasted.Bgra);
    }

    [Fact]
    public async Task Open_at_login_is_set_on_the_first_run_kept_and_removed()
    {
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        MacHost.Set("XDG_CONFIG_HOME", Path.Combine(host.Folder, "config"));
        try
        {
            var data = Directory.CreateDirectory(Path.Combine(host.Folder, "login-data")).FullName;

            await Vm.StartAsync(data, startup: new MacStartupRegistration());
            var next = await Vm.StartAsync(data, startup: new MacStartupRegistration());

            Assert.True(next.StartWithWindows);
            next.StartWithWindows = false;
            Assert.False((await Vm.StartAsync(data, startup: new MacStartupRegistration())).StartWithWindows);
        }
        finally
        {
            MacHost.Set("XDG_CONFIG_HOME", before);
        }
    }

    [Fact]
    public void The_keychain_keeps_the_sign_in_until_it_is_deleted()
    {
        var service = "GenieTake.Tests." + Guid.NewGuid().ToString("N");
        var signIn = new StoredCredential("refresh-token-1", "someone@example.test");

        new MacKeychainCredentialStore(service).Save(signIn);
        var kept = new MacKeychainCredentialStore(service).Load();
        new MacKeychainCredentialStore(service).Delete();

        Assert.Equal(signIn, kept);
        Assert.Null(new MacKeychainCredentialStore(service).Load());
    }
}

/*
 * Checks key derivation, protected storage of secrets, the size cap on the GUI log and how
 * MainForm keeps its key in the registry. The tests read and write the real log file and the
 * current user's registry value, so each one leaves that state as the next test expects it.
 */
using Microsoft.Win32;
using Xunit;

// The tests share live/elev.log and the registry value.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelvaRio.Tests;

public class WgKeygenTests
{
    [Fact]
    public void PublicKeysFollowRfc7748()
    {
        // RFC 7748 section 6.1, Alice's key pair.
        Assert.Equal("hSDwCYkwp1R0i33ctD73Wg2/Og0mOBr066SpjqqbTmo=",
            WgKeygen.PublicFromPrivate("dwdtCnMYpX08FsFyUbJmRd9ML4frwJkqsXf7pR25LCo="));
        // A freshly generated pair must agree with itself: deriving from its private key gives
        // back its public key.
        var pair = WgKeygen.Generate();
        Assert.Equal(pair.PublicKeyB64, WgKeygen.PublicFromPrivate(pair.PrivateKeyB64));
        // Text that is not Base64 gives null instead of throwing.
        Assert.Null(WgKeygen.PublicFromPrivate("not base64!"));
    }
}

public class SecretStoreTests
{
    [Fact]
    public void ProtectedTextComesBack()
    {
        Assert.True(SecretStore.TryUnprotect(SecretStore.Protect("secret"), out var plain));
        Assert.Equal("secret", plain);
    }

    [Fact]
    public void UnreadableBlobsGiveNothing()
    {
        var bytes = Convert.FromBase64String(SecretStore.Protect("secret"));
        // Flipping one bit in the middle keeps the Base64 valid while corrupting the protected
        // bytes, which must then be refused.
        bytes[bytes.Length / 2] ^= 1;
        foreach (var blob in new[] { "", "not base64!", Convert.ToBase64String(bytes) })
        {
            Assert.False(SecretStore.TryUnprotect(blob, out var plain));
            // A refused blob leaves the out value as the empty string, not null.
            Assert.Equal("", plain);
        }
    }
}

public class GuiLogTests
{
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "live", "elev.log");

    [Fact]
    public void LineLandsAndOversizedLogStartsAfresh()
    {
        Program.TryGuiLog("first line");
        Assert.EndsWith(" first line\n", File.ReadAllText(LogPath));
        // One byte over 256 KiB, so the next write finds the file above the cap.
        File.WriteAllText(LogPath, new string('x', 256 * 1024 + 1));
        Program.TryGuiLog("after the cap");
        // Only the new line remains, so an oversized log is replaced, not appended to.
        Assert.Matches(@"^\S+ after the cap\n$", File.ReadAllText(LogPath));
    }
}

public class MainFormTests
{
    /// <summary>
    /// Substring(12) drops the 12 characters of "Public key: ".
    /// </summary>
    private static string ShownKey(MainForm form)
        => form.Controls.OfType<TextBox>().Single(t => t.Text.StartsWith("Public key: ")).Text.Substring(12);

    private static string StoredBlob() => (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\VelvaRio", "WgKey", "");

    [Fact]
    public void KeyIsStoredProtectedAndShownAgain()
    {
        // The test runs as the user whose key the program keeps, so that key is put back after it.
        var saved = StoredBlob();
        try
        {
            // With no stored value, the next MainForm must generate a pair and store it.
            Registry.CurrentUser.CreateSubKey(@"Software\VelvaRio").DeleteValue("WgKey", false);
            string first;
            using (var form = new MainForm()) first = ShownKey(form);
            Assert.True(SecretStore.TryUnprotect(StoredBlob(), out var priv));
            Assert.Equal(first, WgKeygen.PublicFromPrivate(priv));
            // A second form reads the stored blob and shows the same key.
            using (var form = new MainForm()) Assert.Equal(first, ShownKey(form));

            // A value that cannot be unprotected must be replaced by a new, readable key.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\VelvaRio", "WgKey", "not a blob");
            using (var form = new MainForm()) Assert.NotEqual(first, ShownKey(form));
            Assert.True(SecretStore.TryUnprotect(StoredBlob(), out _));
        }
        finally
        {
            using var reg = Registry.CurrentUser.CreateSubKey(@"Software\VelvaRio");
            // If no value existed before the test, none is left after it.
            if (string.IsNullOrEmpty(saved)) reg.DeleteValue("WgKey", false);
            else reg.SetValue("WgKey", saved);
        }
    }
}

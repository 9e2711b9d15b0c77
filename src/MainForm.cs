using Microsoft.Win32;

namespace VelvaRio;

/// <summary>
/// The main window: this user's WireGuard public key, Connect and Disconnect through the elevated
/// helper, and the helper's replies as a log.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly ElevLink link = new();
    private readonly TextBox keyBox = new() { ReadOnly = true, Dock = DockStyle.Top };
    private readonly TextBox logBox = new()
    {
        ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
    };

    public MainForm()
    {
        Text = "VelvaRio";
        ClientSize = new Size(640, 360);
        var connect = new Button { Text = "Connect", AutoSize = true };
        var disconnect = new Button { Text = "Disconnect", AutoSize = true };
        connect.Click += (_, _) => link.Send("up");
        // No helper is launched just to take a tunnel down.
        disconnect.Click += (_, _) => link.SendIfConnected("down");
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        buttons.Controls.AddRange(new Control[] { connect, disconnect });
        // Docking runs from the last control added, so the key ends up on top and the log fills the rest.
        Controls.AddRange(new Control[] { logBox, buttons, keyBox });
        keyBox.Text = LoadKey();
        link.Line += Log;
        link.ClientExit += code => Log("client exited: " + code);
        link.DownDone += ok => Log(ok ? "tunnel down" : "tunnel down failed");
        link.Failed += () => Log("helper unavailable");
        // Disposing the link sends the helper quit.
        FormClosed += (_, _) => link.Dispose();
    }

    // The private key is kept only as a SecretStore blob; a missing or unreadable one is replaced.
    private static string LoadKey()
    {
        using var reg = Registry.CurrentUser.CreateSubKey(@"Software\VelvaRio");
        string? pub = null;
        if (SecretStore.TryUnprotect(reg.GetValue("WgKey") as string ?? "", out var priv))
            pub = WgKeygen.PublicFromPrivate(priv);
        else if (WgKeygen.Generate() is { } pair)
        {
            reg.SetValue("WgKey", SecretStore.Protect(pair.PrivateKeyB64));
            pub = pair.PublicKeyB64;
        }
        return pub is null ? "Key self-test failed: no key" : "Public key: " + pub;
    }

    // ElevLink raises its events on background threads, also after the window has closed.
    private void Log(string text)
    {
        if (IsDisposed) return;
        try { BeginInvoke(new Action(() => { if (!IsDisposed) logBox.AppendText(text + Environment.NewLine); })); }
        catch (InvalidOperationException) { }   // disposed between the check and the call
    }
}

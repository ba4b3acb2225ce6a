using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DormeNia.Tests;

public class ConnectTests
{
    [Fact]
    public void ConnectsToTheChosenServerAndDisconnects()
    {
        using var window = new Window(standIns: true);
        window.Servers.SelectedItem = "Japan";

        window.Connect("alice", "wonderland-42");
        // The selection changes after the click, so the checks below show that the connection
        // keeps the server chosen at click time.
        window.Servers.SelectedItem = "France";
        var session = window.WaitConnected();

        Assert.EndsWith(") – Japan", window.Status);
        Assert.Contains("remote japan.solrolio.example 1194", File.ReadAllText(Path.Combine(session, "profile.ovpn")));
        // The auth file holds the username and then the password, each ended by CRLF, in ASCII
        // with no byte order mark.
        Assert.Equal(Encoding.ASCII.GetBytes("alice\r\nwonderland-42\r\n"), File.ReadAllBytes(Path.Combine(session, "auth.txt")));
        Assert.False(window.Button("Connect").Enabled);
        Assert.True(window.Button("Disconnect").Enabled);
        var settings = File.ReadAllText(window.SettingsPath);
        // The server is saved upper-cased even though the list shows "Japan".
        Assert.Contains("\"LastServerName\": \"JAPAN\"", settings);
        Assert.Contains("\"LastUsername\": \"alice\"", settings);
        // The settings file keeps the username but must never hold the password.
        Assert.DoesNotContain("wonderland-42", settings);

        window.Button("Disconnect").PerformClick();

        Assert.Equal("Status: Disconnected", window.Status);
        Assert.False(Directory.Exists(session));
        Assert.True(window.Button("Connect").Enabled);
        window.Until(() => Window.OpenVpnPids().Length == 0, "OpenVPN ended");
    }

    [Fact]
    public void AWrongPasswordShowsTheAuthenticationBox()
    {
        using var window = new Window(standIns: true);
        // With no file name, Answer clicks OK on every message box, so the failure box cannot
        // block the loop.
        window.Answer();

        window.Connect("alice", "wrong");
        // Connect being enabled again shows that the form reset after the failure, not just that
        // it showed the box.
        window.Until(() => window.Dialogs.Count == 1 && window.Button("Connect").Enabled, "the box, then Connect");

        Assert.Equal(["SolroLio"], window.Dialogs);
        Assert.Contains("AUTH_FAILED", window.Log);
    }

    [Fact]
    public void ConnectStartsNothingWithoutCredentialsOrOpenVpn()
    {
        using var window = new Window("""{ "OpenVpnExePath": "/nonexistent/openvpn" }""");
        var before = Window.SessionDirs();
        window.Answer();

        window.Connect("", "secret");
        window.Until(() => window.Dialogs.Count == 1, "the username box");
        window.Connect("alice", "");
        window.Until(() => window.Dialogs.Count == 2, "the password box");
        window.Connect("alice", "secret");
        window.Until(() => window.Dialogs.Count == 3, "the OpenVPN box");

        Assert.Equal(["SolroLio", "SolroLio", "OpenVPN not found"], window.Dialogs);
        Assert.Equal("(Not found)", window.OpenVpnPath.Text);
        // None of the three refused attempts may leave a session folder or start a process.
        Assert.Equal(before, Window.SessionDirs());
        Assert.Empty(Window.OpenVpnPids());
    }

    [Fact]
    public void OpenVpnEndedFromOutsideResetsTheWindow()
    {
        using var window = new Window(standIns: true);
        window.Connect("bob", "hunter2 x");
        var session = window.WaitConnected();

        Process.Start("kill", Window.OpenVpnPids().Single().ToString()).WaitForExit();
        window.Until(() => window.Log.Contains("OpenVPN process exited.") && window.Log.Contains("SIGTERM[hard,] received"), "OpenVPN exited");

        Assert.Equal("Status: Disconnected", window.Status);
        Assert.False(Directory.Exists(session));
        Assert.True(window.Button("Connect").Enabled);
    }
}

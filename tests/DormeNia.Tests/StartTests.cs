/*
 * Tests what the window shows on opening, depending on whether settings.json holds a saved server
 * and username or cannot be parsed.
 */
using System.IO;
using Xunit;

namespace DormeNia.Tests;

public class StartTests
{
    [Fact]
    public void OpensWithTheSavedServerAndUsername()
    {
        // The saved "JAPAN" must select the listed "Japan", so the match ignores case.
        using var window = new Window("""{ "LastServerName": "JAPAN", "LastUsername": "alice" }""");

        Assert.Equal(12, window.Servers.Items.Count);
        Assert.Equal("Japan", window.Servers.SelectedItem);
        Assert.Equal("alice", window.Username.Text);
        Assert.Equal("Status: Idle", window.Status);
        Assert.Contains("Tip: This tool requires OpenVPN", window.Log);
    }

    [Fact]
    public void MalformedSettingsOpenWithTheFirstServerAndNoUsername()
    {
        // Unparseable settings fall back to the first server and an empty username.
        using var window = new Window("{ not json");

        Assert.Equal(0, window.Servers.SelectedIndex);
        Assert.Equal("", window.Username.Text);
    }
}

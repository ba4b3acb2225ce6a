/*
 * Tests the profile download. The form asks for a save path through a dialog that Answer fills in,
 * then either writes the chosen server's profile or logs the error and shows an Error box.
 */
using System.IO;
using Xunit;

namespace DormeNia.Tests;

public class DownloadTests
{
    [Fact]
    public void SavesTheChosenServersProfileWithoutBom()
    {
        using var window = new Window(standIns: true);
        var path = Path.Combine(window.Config, "france.ovpn");
        // Index 1 is France, as the remote line checked below confirms.
        window.Servers.SelectedIndex = 1;
        window.Answer(path);

        window.Button("Download .ovpn").PerformClick();
        window.Until(() => window.Dialogs.Contains("Downloaded"), "the Downloaded box");

        var bytes = File.ReadAllBytes(path);
        // 0xEF would begin a UTF-8 byte order mark.
        Assert.NotEqual(0xEF, bytes[0]);
        Assert.Contains("remote france.solrolio.example 1194", File.ReadAllText(path));
        Assert.Contains($"Saved: {path}", window.Log);
    }

    [Fact]
    public void AFailedDownloadLogsShowsTheErrorAndWritesNothing()
    {
        using var window = new Window("""{ "PanelUrl": "http://127.0.0.1:9" }""");
        var path = Path.Combine(window.Config, "profile.ovpn");
        window.Answer(path);

        window.Button("Download .ovpn").PerformClick();
        window.Until(() => window.Dialogs.Contains("Error"), "the Error box");

        Assert.Contains("Download failed: ", window.Log);
        Assert.False(File.Exists(path));
    }
}

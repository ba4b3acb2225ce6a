/*
 * Tests how the form finds OpenVPN: through the Locate button's file dialog, which saves the pick
 * to settings, and through an OpenVPN entry in the registry's uninstall list, read when the window
 * opens.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DormeNia.Tests;

public class OpenVpnLookupTests
{
    [Fact]
    public void LocateOpenVpnSavesTheChosenFileAndCancelChangesNothing()
    {
        // No settings file, so the shown path comes from the form's own lookup.
        using var window = new Window();
        var openvpn = Path.Combine(Window.Stubs, "openvpn");
        var shown = window.OpenVpnPath.Text;

        // Answer with no file name clicks Cancel in the file dialog.
        window.Answer();
        window.Button("Locate OpenVPN…").PerformClick();
        window.Until(() => window.Dialogs.Count == 1, "the cancelled dialog");
        Assert.Equal(shown, window.OpenVpnPath.Text);
        // A cancelled pick must not create a settings file.
        Assert.False(File.Exists(window.SettingsPath));

        window.Answer(openvpn);
        window.Button("Locate OpenVPN…").PerformClick();
        window.Until(() => window.Log.Contains($"OpenVPN path set to: {openvpn}"), "the path set");
        Assert.Equal(openvpn, window.OpenVpnPath.Text);
        Assert.Contains(openvpn, File.ReadAllText(window.SettingsPath));
    }

    [Theory]
    [InlineData("InstallLocation", "OpenVPN")]
    [InlineData("DisplayIcon", "icon.ico")]
    public void FindsOpenVpnThroughTheRegistrysUninstallEntry(string valueName, string value)
    {
        // Both registry values must lead to the same executable: the folder itself, or an icon
        // file inside it.
        var root = Path.Combine(Path.GetTempPath(), "DormeNiaTests", "install");
        var exe = Path.Combine(root, "OpenVPN", "bin", "openvpn.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        // An empty file is enough, so the lookup checks only that the file exists.
        File.WriteAllText(exe, "");
        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        using (var entry = Registry.LocalMachine.CreateSubKey(uninstall + @"\OpenVPN"))
        {
            // The entry is named like an installed OpenVPN, with its version in the display name.
            entry.SetValue("DisplayName", "OpenVPN 2.6.12-I001 amd64");
            entry.SetValue(valueName, Path.Combine(root, value));
        }

        try
        {
            using var window = new Window();
            Assert.Equal(exe, window.OpenVpnPath.Text);
        }
        finally
        {
            // Removed even if the test fails, so that later windows do not find this install.
            Registry.LocalMachine.DeleteSubKeyTree(uninstall + @"\OpenVPN");
            Directory.Delete(root, recursive: true);
        }
    }
}

/*
 * Tests the tray while connected. Minimizing hides the form and removes it from the taskbar, Show
 * restores it, and Exit ends OpenVPN and deletes the session folder.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DormeNia.Tests;

public class TrayTests
{
    [Fact]
    public void MinimizeHidesToTheTrayShowRestoresAndExitEndsOpenVpn()
    {
        using var window = new Window(standIns: true);
        window.Connect("alice", "wonderland-42");
        var session = window.WaitConnected();
        // The tray menu is a private field, so it is read by reflection.
        var menu = (ContextMenuStrip)typeof(MainForm).GetField("_trayMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window.Form);
        ToolStripItem Item(string text) => menu.Items.Cast<ToolStripItem>().First(i => i.Text == text);

        window.Form.WindowState = FormWindowState.Minimized;
        window.Until(() => !window.Form.Visible, "hidden");
        Assert.False(window.Form.ShowInTaskbar);
        // The tray items follow the connection state in the same way as the form's buttons.
        Assert.False(Item("Connect").Enabled);
        Assert.True(Item("Disconnect").Enabled);

        Item("Show").PerformClick();
        Assert.True(window.Form.Visible);
        Assert.Equal(FormWindowState.Normal, window.Form.WindowState);
        // The log box must get its full height back after restoring.
        Assert.True(window.Find<TextBox>(t => t.Multiline).Height > 100);

        Item("Exit").PerformClick();
        window.Until(() => Window.OpenVpnPids().Length == 0, "OpenVPN ended");
        Assert.False(window.Form.Visible);
        Assert.False(Directory.Exists(session));
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace DormeNia.Tests;

/// <summary>
/// The real MainForm, opened with a settings folder of its own (XDG_CONFIG_HOME), so that no test
/// reads or writes a real user's settings. With standIns, settings.json points the panel at
/// stubs/panel.py, started here, and OpenVPN at stubs/openvpn.
/// </summary>
internal sealed class Window : IDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    public readonly string Config = Path.Combine(Path.GetTempPath(), "DormeNiaTests", Guid.NewGuid().ToString("N"));
    public readonly MainForm Form;
    /// <summary>The captions of the dialogs that Answer closed, in order.</summary>
    public readonly List<string> Dialogs = new();
    private readonly Process? _panel;
    private System.Windows.Forms.Timer? _answerer;
    private string[] _sessionsBeforeConnect = [];

    // Mono keeps LocalMachine in files under MONO_REGISTRY_PATH, read when the registry is first
    // touched, so it is set before any window looks up OpenVPN.
    static Window() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "DormeNiaTests", "registry"));

    public Window(string? settingsJson = null, bool standIns = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        if (standIns)
        {
            _panel = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, "panel.py")}\" 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            settingsJson = JsonSerializer.Serialize(new { PanelUrl = _panel.StandardOutput.ReadLine(), OpenVpnExePath = Path.Combine(Stubs, "openvpn") });
        }
        if (settingsJson is not null) File.WriteAllText(SettingsPath, settingsJson);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Form = new MainForm();
        Form.Show();
        Application.DoEvents();
    }

    public string SettingsPath => Path.Combine(Config, "DormeNia", "settings.json");
    public ComboBox Servers => Find<ComboBox>(_ => true);
    public TextBox Username => Find<TextBox>(t => !t.Multiline && !t.ReadOnly && !t.UseSystemPasswordChar);
    public TextBox Password => Find<TextBox>(t => t.UseSystemPasswordChar);
    public TextBox OpenVpnPath => Find<TextBox>(t => !t.Multiline && t.ReadOnly);
    public string Log => Find<TextBox>(t => t.Multiline).Text;
    public string Status => Find<Label>(l => l.Text.StartsWith("Status:")).Text;
    public Button Button(string text) => Find<Button>(b => b.Text == text);

    /// <summary>Fills in the username and password, and clicks Connect.</summary>
    public void Connect(string username, string password)
    {
        Username.Text = username;
        Password.Text = password;
        _sessionsBeforeConnect = SessionDirs();
        Button("Connect").PerformClick();
    }

    /// <summary>Waits for Connected and returns the session folder that the last Connect made.</summary>
    public string WaitConnected()
    {
        Until(() => Status.StartsWith("Status: Connected ("), "Connected");
        return SessionDirs().Except(_sessionsBeforeConnect).Single();
    }

    public T Find<T>(Func<T, bool> match) where T : Control => Controls(Form).OfType<T>().First(match);

    /// <summary>Pumps the message loop until done holds, failing after 15 seconds.</summary>
    public void Until(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException($"{what}; status: {Status}; log:\n{Log}");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// From now on, closes each modal dialog that opens: a message box with OK, a file dialog with
    /// fileName and Save or Open, or with Cancel when fileName is null. Mono shows both as forms.
    /// </summary>
    public void Answer(string? fileName = null)
    {
        _answerer?.Dispose();
        _answerer = new System.Windows.Forms.Timer { Interval = 100 };
        _answerer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToList())
            {
                var buttons = Controls(dialog).OfType<Button>().ToList();
                var nameBox = Controls(dialog).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                if (nameBox is not null && fileName is not null) nameBox.Text = fileName;
                var answer = nameBox is not null && fileName is null
                    ? buttons.First(b => b.Text == "Cancel")
                    : buttons.First(b => b.Text is "OK" or "Save" or "Open");
                Dialogs.Add(dialog.Text);
                answer.PerformClick();
            }
        };
        _answerer.Start();
    }

    /// <summary>The session folders under the temp folder's DormeNia.</summary>
    public static string[] SessionDirs()
    {
        var root = Path.Combine(Path.GetTempPath(), "DormeNia");
        return Directory.Exists(root) ? Directory.GetDirectories(root) : [];
    }

    /// <summary>The process ids of the stubs/openvpn stand-ins that this test run started and that run now.</summary>
    public static int[] OpenVpnPids()
    {
        var self = Process.GetCurrentProcess().Id.ToString();
        // In /proc/PID/stat the parent's id is the second field after the command's closing parenthesis.
        return Directory.GetDirectories("/proc")
            .Where(p => ReadOrEmpty(Path.Combine(p, "cmdline")).Contains("stubs/openvpn")
                        && ReadOrEmpty(Path.Combine(p, "stat")).Split(')').Last().Split(' ').ElementAtOrDefault(2) == self)
            .Select(p => int.Parse(Path.GetFileName(p)))
            .ToArray();
    }

    public void Dispose()
    {
        _answerer?.Dispose();
        Form.Close();
        Form.Dispose();
        Application.DoEvents();
        if (_panel is not null)
        {
            _panel.Kill();
            _panel.Dispose();
        }
        Directory.Delete(Config, recursive: true);
    }

    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    private static string ReadOrEmpty(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return ""; }
    }
}

/*
 * Provides a Windows Forms front end that downloads an OpenVPN profile for a chosen server from a
 * web panel and runs openvpn.exe with it. Connect writes the profile and an auth file into a fresh
 * temp folder, starts the process with redirected output, and reads that output to move the form
 * between Idle, Connecting, Connected, Disconnected and Error. Disconnect, the process's Exited
 * event and a failed start each reset the same shared state: the process field, the session
 * folder, the uptime stamp and the button enablement. Background callbacks reach the controls only
 * through AppendLog, SetState and BeginInvoke, which marshal onto the UI thread. A one-second
 * timer redraws the status and tray text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace DormeNia;

public sealed class MainForm : Form
{
    /// <summary>
    /// Used for the profile and auth files so that no byte-order mark is written before their first
    /// line; File.WriteAllText with Encoding.UTF8, which Save uses for settings, would emit one.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    private readonly ComboBox _serverCombo;
    private readonly TextBox _userBox;
    private readonly TextBox _passBox;
    private readonly Button _connectBtn;
    private readonly Button _disconnectBtn;
    private readonly Button _downloadBtn;
    private readonly Button _openVpnBrowseBtn;
    private readonly Label _status;
    private readonly TextBox _logBox;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;
    private ToolStripMenuItem? _trayConnect;
    private ToolStripMenuItem? _trayDisconnect;
    private readonly System.Windows.Forms.Timer _uiTimer;
    private TextBox? _openVpnPathBox;
    /// <summary>
    /// Holds the current temp folder with profile.ovpn and auth.txt, and is null when no folder is
    /// waiting to be deleted.
    /// </summary>
    private string? _sessionDir;
    /// <summary>
    /// Set from just before Start until Disconnect, a failed connect or the Exited handler clears
    /// it; ConnectAsync and SetState use it to tell whether a session is running.
    /// </summary>
    private Process? _openVpnProc;
    /// <summary>
    /// One client is reused for every download; the 20-second timeout surfaces as an exception that
    /// the callers' catch blocks report.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Stamped on the UI thread or an output-reader thread when the connected marker first appears;
    /// null means no uptime is shown.
    /// </summary>
    private DateTime? _connectedAtUtc;
    /// <summary>
    /// Shown after "Status: " on its own, or after the uptime when connected.
    /// </summary>
    private string _statusBase = "Idle";
    private ConnectionState _state = ConnectionState.Idle;
    private bool _exitRequested;
    private AppSettings _settings;

    private enum ConnectionState
    {
        Idle,
        Connecting,
        Connected,
        Disconnected,
        Error
    }

    /// <summary>
    /// Name and Host go into the profile request; Display is what the combo and the status line
    /// show.
    /// </summary>
    private sealed record Server(string Name, string Host, string Display)
    {
        /// <summary>
        /// A null panelUrl falls back to the built-in panel. The value is used as a plain prefix,
        /// so a trailing slash produces a double slash. Example: UNITED_KINGDOM passes through
        /// EscapeDataString unchanged, because letters, digits, dots and underscores need no
        /// escaping.
        /// </summary>
        public string ClientUrl(string? panelUrl) =>
            $"{panelUrl ?? "https://panel.solrolio.example"}/script/client.php?ip={Uri.EscapeDataString(Host)}&name={Uri.EscapeDataString(Name)}";
    }

    /// <summary>
    /// The combo lists these Display values in this same order, so the combo's SelectedIndex
    /// indexes this array directly; reordering one without the other would pick the wrong server.
    /// </summary>
    private static readonly Server[] Servers =
    [
        new(Name: "NETHERLANDS", Host: "netherlands.solrolio.example", Display: "Netherlands"),
        new(Name: "FRANCE", Host: "france.solrolio.example", Display: "France"),
        new(Name: "UNITED_KINGDOM", Host: "uk.solrolio.example", Display: "United Kingdom"),
        new(Name: "UNITED_ARAB_EMIRATES", Host: "uae.solrolio.example", Display: "United Arab Emirates"),
        new(Name: "ARGENTINA", Host: "argentina.solrolio.example", Display: "Argentina"),
        new(Name: "UNITED_STATES", Host: "usa.solrolio.example", Display: "United States"),
        new(Name: "AUSTRALIA", Host: "australia.solrolio.example", Display: "Australia"),
        new(Name: "IRELAND", Host: "ireland.solrolio.example", Display: "Ireland"),
        new(Name: "CANADA", Host: "canada.solrolio.example", Display: "Canada"),
        new(Name: "UKRAINE", Host: "ukraine.solrolio.example", Display: "Ukraine"),
        new(Name: "JAPAN", Host: "japan.solrolio.example", Display: "Japan"),
        new(Name: "SPAIN", Host: "spain.solrolio.example", Display: "Spain"),
    ];

    public MainForm()
    {
        Text = "SolroLio Connection Tool";
        MinimumSize = new Size(780, 520);
        StartPosition = FormStartPosition.CenterScreen;

        // Settings load first because the combo, the username box and the OpenVPN path below are
        // filled from them.
        _settings = AppSettings.Load();

        _serverCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _userBox = new TextBox();
        _passBox = new TextBox { UseSystemPasswordChar = true };
        _connectBtn = new Button { Text = "Connect" };
        _disconnectBtn = new Button { Text = "Disconnect", Enabled = false };
        _downloadBtn = new Button { Text = "Download .ovpn" };
        _openVpnBrowseBtn = new Button { Text = "Locate OpenVPN…" };
        _status = new Label { AutoSize = true, Text = "Status: Idle" };
        _logBox = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            WordWrap = false
        };

        _trayIcon = new NotifyIcon();
        _trayMenu = new ContextMenuStrip();
        _uiTimer = new System.Windows.Forms.Timer { Interval = 1000 };

        // Four columns (26/34/20/20 percent) and six rows: server with Connect/Disconnect,
        // username, password, OpenVPN path with its two buttons, the status line, and then the
        // log, which takes the remaining height.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 6,
            Padding = new Padding(12)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        grid.Controls.Add(new Label { Text = "Server", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        _serverCombo.Dock = DockStyle.Fill;
        _serverCombo.Items.AddRange(Servers.Select(s => s.Display).ToArray());
        // FindIndex returns -1 when no saved server matches or none was saved, and Math.Max turns
        // that into 0, the first server.
        _serverCombo.SelectedIndex = Math.Max(0, Array.FindIndex(Servers, s => s.Name == _settings.LastServerName));
        grid.Controls.Add(_serverCombo, 1, 0);

        grid.Controls.Add(new Label { Text = "Username", AutoSize = true }, 0, 1);
        _userBox.Dock = DockStyle.Fill;
        _userBox.Text = _settings.LastUsername ?? "";
        grid.Controls.Add(_userBox, 1, 1);

        grid.Controls.Add(new Label { Text = "Password", AutoSize = true }, 0, 2);
        _passBox.Dock = DockStyle.Fill;
        // Unlike the username, the password is never restored, because settings hold no password.
        grid.Controls.Add(_passBox, 1, 2);

        grid.Controls.Add(new Label { Text = "OpenVPN", AutoSize = true }, 0, 3);
        _openVpnPathBox = new TextBox
        {
            ReadOnly = true,
            Dock = DockStyle.Fill
        };
        _openVpnPathBox.Text = ResolveOpenVpnPath(_settings.OpenVpnExePath) ?? "(Not found)";
        grid.Controls.Add(_openVpnPathBox, 1, 3);
        _openVpnBrowseBtn.Dock = DockStyle.Fill;
        grid.Controls.Add(_openVpnBrowseBtn, 2, 3);
        _downloadBtn.Dock = DockStyle.Fill;
        grid.Controls.Add(_downloadBtn, 3, 3);

        _connectBtn.Dock = DockStyle.Fill;
        _disconnectBtn.Dock = DockStyle.Fill;
        grid.Controls.Add(_connectBtn, 2, 0);
        grid.Controls.Add(_disconnectBtn, 3, 0);

        grid.SetColumnSpan(_status, 4);
        grid.Controls.Add(_status, 0, 4);

        _logBox.Dock = DockStyle.Fill;
        _logBox.Font = new Font(FontFamily.GenericMonospace, 9f);
        grid.SetColumnSpan(_logBox, 4);
        grid.Controls.Add(_logBox, 0, 5);

        Controls.Add(grid);

        InitTray();

        _connectBtn.Click += async (_, _) => await ConnectAsync();
        _disconnectBtn.Click += (_, _) => Disconnect();
        _downloadBtn.Click += async (_, _) => await DownloadOvpnAsync();
        _openVpnBrowseBtn.Click += (_, _) => BrowseOpenVpn(_openVpnPathBox);

        Resize += (_, _) =>
        {
            // Minimizing hides the form into the tray instead of leaving it on the taskbar.
            if (WindowState == FormWindowState.Minimized) HideToTray();
        };
        // Ticks once a second on the UI thread so the connected uptime keeps counting.
        _uiTimer.Tick += (_, _) => UpdateStatusText();
        _uiTimer.Start();

        FormClosing += (_, _) =>
        {
            // Closing kills any running openvpn.exe and deletes the session folder. Errors are
            // swallowed so that closing always continues, and the tray icon is hidden so it does
            // not linger.
            try { Disconnect(); } catch { /* ignore */ }
            _trayIcon.Visible = false;
        };

        AppendLog("Tip: This tool requires OpenVPN Community (openvpn.exe) installed on Windows.");
    }

    private void InitTray()
    {
        // The tray Connect and Disconnect items are kept in fields so that SetState can copy the
        // form buttons' enabled state onto them.
        _trayConnect = new ToolStripMenuItem("Connect", null, async (_, _) => await ConnectAsync());
        _trayDisconnect = new ToolStripMenuItem("Disconnect", null, (_, _) => Disconnect()) { Enabled = false };

        _trayMenu.Items.Add(new ToolStripMenuItem("Show", null, (_, _) => ShowFromTray()));
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(_trayConnect);
        _trayMenu.Items.Add(_trayDisconnect);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) =>
        {
            _exitRequested = true;
            _trayIcon.Visible = false;
            Close();
        }));

        _trayIcon.Icon = SystemIcons.Application;
        _trayIcon.Text = "SolroLio Connect";
        _trayIcon.Visible = false;
        _trayIcon.ContextMenuStrip = _trayMenu;
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
    }

    private void HideToTray()
    {
        // The icon is made visible before the form hides, so the app stays reachable from the
        // tray.
        _trayIcon.Visible = true;
        ShowInTaskbar = false;
        Hide();
        // A balloon failure is ignored, since the form is already hidden by then.
        try
        {
            _trayIcon.BalloonTipTitle = "SolroLio";
            _trayIcon.BalloonTipText = "Running in the system tray.";
            _trayIcon.ShowBalloonTip(1500);
        }
        catch { /* ignore */ }
    }

    private void ShowFromTray()
    {
        // Show comes before restoring WindowState because the form is hidden while it sits in the
        // tray.
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        // Mono skips the grid's layout while the window is hidden, which would leave the log at its
        // minimized height.
        Controls[0].PerformLayout();
        Activate();
    }

    private void BrowseOpenVpn(TextBox openVpnPathBox)
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Select openvpn.exe",
            Filter = "openvpn.exe|openvpn.exe|All files (*.*)|*.*"
        };

        // Cancelling leaves the stored path unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Any chosen file is stored, since the filter also allows all files; ResolveOpenVpnPath
        // returns it for as long as it exists.
        _settings.OpenVpnExePath = dlg.FileName;
        _settings.Save();
        openVpnPathBox.Text = ResolveOpenVpnPath(_settings.OpenVpnExePath) ?? "(Not found)";
        AppendLog($"OpenVPN path set to: {openVpnPathBox.Text}");
    }

    /// <summary>
    /// Saves a server's profile for use in another OpenVPN client, without touching the running
    /// session or _sessionDir.
    /// </summary>
    private async Task DownloadOvpnAsync()
    {
        var server = Servers[_serverCombo.SelectedIndex];
        var url = server.ClientUrl(_settings.PanelUrl);

        using var sfd = new SaveFileDialog
        {
            Title = "Save OpenVPN profile",
            Filter = "OpenVPN Profile (*.ovpn)|*.ovpn|All files (*.*)|*.*",
            FileName = $"SolroLio-{server.Name}.ovpn"
        };

        // The save dialog comes first, so cancelling makes no network request.
        if (sfd.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            AppendLog($"Downloading profile: {url}");
            var content = await _http.GetStringAsync(url);
            // Any existing file at the chosen path is overwritten.
            await File.WriteAllTextAsync(sfd.FileName, content, Utf8NoBom);
            AppendLog($"Saved: {sfd.FileName}");
            MessageBox.Show(this, "Profile downloaded. Import it into your OpenVPN client.", "Downloaded", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            AppendLog($"Download failed: {ex.Message}");
            MessageBox.Show(this, $"Could not download the profile. Please try again.\n\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs on the UI thread up to the first await and resumes there after each one, so the
    /// controls are touched directly; only the process event handlers run elsewhere.
    /// </summary>
    private async Task ConnectAsync()
    {
        // This only detects a running process. While the profile downloads, _openVpnProc is still
        // null, and re-entry is blocked instead by SetState disabling Connect in the Connecting
        // state.
        if (_openVpnProc is not null)
        {
            MessageBox.Show(this, "Already connected (or connecting).", "SolroLio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The username is trimmed but the password is taken as typed, so a whitespace-only
        // password passes the check.
        var username = _userBox.Text.Trim();
        var password = _passBox.Text;
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            MessageBox.Show(this, "Please enter your username and password.", "SolroLio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var openvpn = ResolveOpenVpnPath(_settings.OpenVpnExePath);
        // Refreshes the displayed path, since the preferred file may have been removed since
        // startup.
        if (_openVpnPathBox is not null) _openVpnPathBox.Text = openvpn ?? "(Not found)";

        if (openvpn is null)
        {
            MessageBox.Show(this,
                "OpenVPN (openvpn.exe) was not found.\n\nInstall OpenVPN Community, or click 'Locate OpenVPN…' to select openvpn.exe.",
                "OpenVPN not found",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        var server = Servers[_serverCombo.SelectedIndex];
        // Server and username are saved before the attempt, so they are remembered even if it
        // fails.
        _settings.LastServerName = server.Name;
        _settings.LastUsername = username;
        _settings.Save();

        try
        {
            // This first Connecting state disables Connect during the download; Disconnect stays
            // off because no process exists yet.
            SetState(ConnectionState.Connecting, $"Connecting to {server.Display}…");

            // Each session gets its own folder under %TEMP%\DormeNia. The "N" format gives 32 hex
            // digits with no dashes, so concurrent or leftover sessions never share the profile or
            // auth file.
            _sessionDir = Path.Combine(Path.GetTempPath(), "DormeNia", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_sessionDir);

            var ovpnPath = Path.Combine(_sessionDir, "profile.ovpn");
            var authPath = Path.Combine(_sessionDir, "auth.txt");

            var url = server.ClientUrl(_settings.PanelUrl);
            AppendLog($"Downloading profile: {url}");
            var content = await _http.GetStringAsync(url);
            await File.WriteAllTextAsync(ovpnPath, content, Utf8NoBom);

            // OpenVPN auth-user-pass file format: username line, then password line.
            await File.WriteAllTextAsync(authPath, $"{username}\r\n{password}\r\n", Utf8NoBom);

            // WorkingDirectory makes the relative profile.ovpn and auth.txt names resolve inside
            // the session folder. Output redirection requires UseShellExecute to be false, and
            // --verb 3 sets OpenVPN's log verbosity.
            var psi = new ProcessStartInfo
            {
                FileName = openvpn,
                WorkingDirectory = _sessionDir,
                Arguments = $"--config \"profile.ovpn\" --auth-user-pass \"auth.txt\" --verb 3",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // EnableRaisingEvents is needed for Exited to fire. All handlers are attached before
            // Start so that no early output or exit is missed.
            _openVpnProc = new Process { StartInfo = psi, EnableRaisingEvents = true };

            // These handlers run on background reader threads, and blank lines are dropped before
            // parsing.
            _openVpnProc.OutputDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data)) HandleOpenVpnLine(e.Data, isErr: false, server);
            };
            _openVpnProc.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data)) HandleOpenVpnLine(e.Data, isErr: true, server);
            };
            _openVpnProc.Exited += (_, _) =>
            {
                // Exited fires off the UI thread, so the reset is posted to it; this repeats
                // Disconnect's reset for when OpenVPN quits on its own.
                BeginInvoke(new Action(() =>
                {
                    AppendLog("OpenVPN process exited.");
                    CleanupSessionFiles();
                    _openVpnProc?.Dispose();
                    _openVpnProc = null;
                    _disconnectBtn.Enabled = false;
                    _connectBtn.Enabled = true;
                    _connectedAtUtc = null;
                    SetState(ConnectionState.Disconnected, "Disconnected");
                }));
            };

            if (!_openVpnProc.Start()) throw new InvalidOperationException("Failed to start OpenVPN.");
            // BeginOutputReadLine and BeginErrorReadLine must come after Start.
            _openVpnProc.BeginOutputReadLine();
            _openVpnProc.BeginErrorReadLine();

            _connectBtn.Enabled = false;
            _disconnectBtn.Enabled = true;
            // Called again now that _openVpnProc is set, so SetState enables Disconnect and its
            // tray item.
            SetState(ConnectionState.Connecting, $"Connecting to {server.Display}…");
        }
        catch (Exception ex)
        {
            // Any failure from folder creation, download, file writes or Start lands here. A
            // created process that failed to start is disposed, and the Error state re-enables
            // Connect.
            AppendLog($"Connect failed: {ex.Message}");
            CleanupSessionFiles();
            _openVpnProc?.Dispose();
            _openVpnProc = null;
            _disconnectBtn.Enabled = false;
            _connectBtn.Enabled = true;
            _connectedAtUtc = null;
            SetState(ConnectionState.Error, "Error");
            MessageBox.Show(this, $"Could not start the VPN connection.\n\n{ex.Message}\n\nTip: OpenVPN often requires admin rights and an installed TAP driver.", "Connection error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs on a reader thread; AppendLog and SetState marshal themselves to the UI thread. Each
    /// line is matched by case-insensitive substring, in this order: the connected marker, then an
    /// auth failure, then the exit markers.
    /// </summary>
    private void HandleOpenVpnLine(string line, bool isErr, Server server)
    {
        AppendLog((isErr ? "[ERR] " : "") + line);

        var trimmed = line.Trim();
        if (trimmed.Length == 0) return;

        // Heuristics to decide connected/authenticated/error states.
        if (trimmed.Contains("Initialization Sequence Completed", StringComparison.OrdinalIgnoreCase))
        {
            // Repeated completion lines are ignored once connected, so the uptime start is not
            // reset.
            if (_state != ConnectionState.Connected)
            {
                _connectedAtUtc = DateTime.UtcNow;
                // The label names the server used when connecting, whatever the combo shows now.
                SetState(ConnectionState.Connected, server.Display);
            }

            return;
        }
        // The state becomes Error but the process is left running; the Exited handler or
        // Disconnect clears it later.
        if (trimmed.Contains("AUTH_FAILED", StringComparison.OrdinalIgnoreCase))
        {
            _connectedAtUtc = null;
            SetState(ConnectionState.Error, "Authentication failed");
            // The message box is posted to the UI thread so the reader thread is not blocked, and
            // any failure showing it is ignored.
            BeginInvoke(new Action(() =>
            {
                try
                {
                    MessageBox.Show(this, "Authentication failed. Please check your username/password.", "SolroLio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch { /* ignore */ }
            }));
            return;
        }
        // These markers only change the label. _openVpnProc stays set, so Disconnect remains
        // enabled until Exited clears it.
        if (trimmed.Contains("Exiting", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("SIGTERM", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("Inactivity timeout", StringComparison.OrdinalIgnoreCase))
        {
            _connectedAtUtc = null;
            SetState(ConnectionState.Disconnected, "Disconnected");
        }
    }

    /// <summary>
    /// With no process, or one that has already exited, Kill is skipped and only the reset below
    /// runs.
    /// </summary>
    private void Disconnect()
    {
        try
        {
            if (_openVpnProc is not null && !_openVpnProc.HasExited)
            {
                AppendLog("Disconnect requested.");
                // entireProcessTree also ends any child processes that openvpn.exe started.
                _openVpnProc.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            AppendLog($"Disconnect error: {ex.Message}");
        }
        finally
        {
            // The reset happens in finally, so the UI returns to Disconnected even when Kill
            // throws. Dispose also stops Exited, whose BeginInvoke would throw once a closing
            // window is gone.
            CleanupSessionFiles();
            _openVpnProc?.Dispose();
            _openVpnProc = null;
            _disconnectBtn.Enabled = false;
            _connectBtn.Enabled = true;
            _connectedAtUtc = null;
            SetState(ConnectionState.Disconnected, "Disconnected");
        }
    }

    /// <summary>
    /// Deletes the session folder with the profile and auth.txt. _sessionDir is cleared only after
    /// a successful delete, so if deletion throws, a later call tries the same folder again.
    /// </summary>
    private void CleanupSessionFiles()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_sessionDir) && Directory.Exists(_sessionDir))
            {
                Directory.Delete(_sessionDir, recursive: true);
                _sessionDir = null;
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it reposts itself with BeginInvoke and returns,
    /// so the TextBox is only written on the UI thread.
    /// </summary>
    private void AppendLog(string line)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => AppendLog(line)));
            return;
        }

        _logBox.AppendText(line + Environment.NewLine);
    }

    /// <summary>
    /// Marshals like AppendLog, then derives the buttons from the state and the process. Example:
    /// Connecting with no process disables both; Connected with a live process enables only
    /// Disconnect; Error with no process enables only Connect.
    /// </summary>
    private void SetState(ConnectionState state, string statusBase)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetState(state, statusBase)));
            return;
        }

        _state = state;
        _statusBase = statusBase;

        _connectBtn.Enabled = state is not ConnectionState.Connecting && _openVpnProc is null;
        _disconnectBtn.Enabled = _openVpnProc is not null;

        if (_trayConnect is not null) _trayConnect.Enabled = _connectBtn.Enabled;
        if (_trayDisconnect is not null) _trayDisconnect.Enabled = _disconnectBtn.Enabled;

        UpdateStatusText();
    }

    private void UpdateStatusText()
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(UpdateStatusText));
            return;
        }

        // The colon is escaped because TimeSpan custom formats need literal characters escaped.
        // The hours are whole hours, so 25 h 3 m shows as 25:03:00.
        var uptime = DateTime.UtcNow - _connectedAtUtc.GetValueOrDefault();
        // The uptime form is used only when Connected with a start time set; otherwise the bare
        // status base is shown. Example: connected 1 h 2 min 5 s ago to Netherlands shows
        // "Connected (01:02:05) – Netherlands".
        var statusText = _state == ConnectionState.Connected && _connectedAtUtc is not null
            ? $"Connected ({(int)uptime.TotalHours:00}:{uptime:mm\\:ss}) – {_statusBase}"
            : _statusBase;

        _status.Text = $"Status: {statusText}";

        var tooltip = $"SolroLio: {statusText}";
        // The tooltip is cut to 60 characters because NotifyIcon rejects text over its length
        // limit, and any remaining exception from the setter is ignored.
        if (tooltip.Length > 60) tooltip = tooltip[..60];
        try { _trayIcon.Text = tooltip; } catch { /* ignore */ }
    }

    /// <summary>
    /// Returns the first file that exists among: the saved path, OpenVPN\bin\openvpn.exe under
    /// Program Files, the same under Program Files (x86), and then a registry lookup. Returns null
    /// if none exists. The saved path is accepted on existence alone.
    /// </summary>
    private static string? ResolveOpenVpnPath(string? preferred)
    {
        if (!string.IsNullOrWhiteSpace(preferred) && File.Exists(preferred)) return preferred;

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var candidates = new List<string>
        {
            Path.Combine(programFiles, "OpenVPN", "bin", "openvpn.exe"),
            Path.Combine(programFilesX86, "OpenVPN", "bin", "openvpn.exe"),
        };

        foreach (var c in candidates)
        {
            if (File.Exists(c)) return c;
        }

        // Check registry for install path.
        try
        {
            // FindInstallLocationsFromRegistry is a lazy iterator, so registry errors surface
            // while it is enumerated inside this call; they are swallowed here, leaving null.
            var exe = FindOpenVpnExeFromRegistry();
            if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe)) return exe;
        }
        catch { /* ignore */ }

        return null;
    }

    /// <summary>
    /// Yields one folder for each HKLM uninstall entry whose DisplayName contains OpenVPN: its
    /// InstallLocation if set, otherwise the folder of its DisplayIcon. Example: a DisplayIcon of
    /// C:\Apps\OpenVPN\icon.ico yields C:\Apps\OpenVPN.
    /// </summary>
    private static IEnumerable<string> FindInstallLocationsFromRegistry(Microsoft.Win32.RegistryView view)
    {
        using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
        using var uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        // A missing Uninstall key yields nothing, and each opened key is disposed as the iterator
        // advances or is abandoned.
        if (uninstallKey is null) yield break;

        foreach (var subName in uninstallKey.GetSubKeyNames())
        {
            using var sub = uninstallKey.OpenSubKey(subName);
            if (sub is null) continue;

            var displayName = sub.GetValue("DisplayName") as string;
            if (string.IsNullOrWhiteSpace(displayName)) continue;

            if (!displayName.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase)) continue;

            var installLocation = sub.GetValue("InstallLocation") as string;
            if (!string.IsNullOrWhiteSpace(installLocation))
            {
                yield return installLocation;
                continue;
            }

            var displayIcon = sub.GetValue("DisplayIcon") as string;
            if (!string.IsNullOrWhiteSpace(displayIcon))
            {
                var dir = Path.GetDirectoryName(displayIcon);
                if (!string.IsNullOrWhiteSpace(dir)) yield return dir;
            }
        }
    }

    /// <summary>
    /// Searches the 64-bit registry view before the 32-bit one, and Distinct drops exact duplicate
    /// paths. For each folder it tries bin\openvpn.exe, then OpenVPN\bin\openvpn.exe for an entry
    /// that points at the parent folder.
    /// </summary>
    private static string? FindOpenVpnExeFromRegistry()
    {
        var searchDirs = new List<string>();
        searchDirs.AddRange(FindInstallLocationsFromRegistry(Microsoft.Win32.RegistryView.Registry64));
        searchDirs.AddRange(FindInstallLocationsFromRegistry(Microsoft.Win32.RegistryView.Registry32));

        foreach (var dir in searchDirs.Distinct())
        {
            var candidate1 = Path.Combine(dir, "bin", "openvpn.exe");
            if (File.Exists(candidate1)) return candidate1;

            var candidate2 = Path.Combine(dir, "OpenVPN", "bin", "openvpn.exe");
            if (File.Exists(candidate2)) return candidate2;
        }

        return null;
    }

    /// <summary>
    /// Persisted as indented JSON in DormeNia\settings.json under the roaming application-data
    /// folder, with property names as the JSON keys in both directions. The form only reads
    /// PanelUrl, so its value comes from the file.
    /// </summary>
    private sealed class AppSettings
    {
        public string? OpenVpnExePath { get; set; }
        public string? LastUsername { get; set; }
        public string? LastServerName { get; set; }
        public string? PanelUrl { get; set; }

        private static string SettingsDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DormeNia");

        private static string SettingsPath => Path.Combine(SettingsDir, "settings.json");

        /// <summary>
        /// A missing, unreadable or malformed file, or a literal JSON null, gives default settings
        /// instead of an error.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath, Encoding.UTF8);
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch { /* ignore */ }

            return new AppSettings();
        }

        /// <summary>
        /// Errors are swallowed, so a failed save only means the values are not remembered next
        /// time. Encoding.UTF8 writes a byte-order mark, which File.ReadAllText in Load detects and
        /// skips.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SettingsPath, json, Encoding.UTF8);
            }
            catch { /* ignore */ }
        }
    }
}

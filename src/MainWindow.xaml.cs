using System.ComponentModel;
using System.Windows;
using LannoLio.Licensing;
using LannoLio.Services;
using Forms = System.Windows.Forms;

namespace LannoLio;

/// <summary>
/// The tray's one window: the service's settings, the update check and install. Closing it hides
/// it to the notification area; only AllowExit lets it close for real.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Forms.NotifyIcon _trayIcon;
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly LicenseClient _licenseClient;
    private readonly bool _startMinimized;
    private readonly bool _afterUpdate;
    private LicenseStatus _license = new();
    private ServiceSnapshot? _snapshot;
    private UpdateCheckResult? _update;
    private bool _allowExit;

    public MainWindow()
    {
        InitializeComponent();
        var args = Environment.GetCommandLineArgs();
        _startMinimized = args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);
        _afterUpdate = args.Contains("--after-update", StringComparer.OrdinalIgnoreCase);
        // Autostart and the relaunch after an update start minimized: stay in the tray.
        if (_startMinimized) WindowState = WindowState.Minimized;
        _licenseClient = new LicenseClient(_settings.LicenseServer);

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowFromTray());
        menu.Items.Add("Exit", null, (_, _) =>
        {
            AllowExit();
            Close();
        });
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "LannoLio",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
    }

    public void AllowExit() => _allowExit = true;

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_startMinimized) Hide();
        StartAtLogonBox.IsChecked = _settings.StartAtLogon || AutostartHelper.IsEnabled();
        await LoadServiceAsync();
        if (_afterUpdate) await ResumeAfterUpdateAsync();

        // The licence gate goes to the service; a status without one hands nothing on.
        _license = await _licenseClient.GetStatusAsync(HardwareId.GetHashedId());
        if (!string.IsNullOrEmpty(_license.Gate))
        {
            var message = await PelviliaServiceClient.SetGateAsync(_license.Gate);
            if (message != null) ServiceStatus.Text = message;
        }
        CheckButton.IsEnabled = true;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowExit) return;
        e.Cancel = true;
        Hide();
    }

    private void Window_Closed(object? sender, EventArgs e) => _trayIcon.Dispose();

    private async Task LoadServiceAsync()
    {
        if (!PelviliaServiceClient.IsInstalled)
        {
            ServiceStatus.Text = "The LannoLio background service isn’t installed.";
            ApplyButton.IsEnabled = false;
            return;
        }
        _snapshot = await PelviliaServiceClient.GetAsync();
        if (_snapshot == null)
        {
            ServiceStatus.Text = "Couldn’t reach the LannoLio background service.";
            return;
        }
        EnabledBox.IsChecked = _snapshot.Enabled == 1;
        PortBox.Text = _snapshot.Port.ToString();
        PrivacyBox.IsChecked = _snapshot.Privacy == 1;
        AllowTlsBox.IsChecked = _snapshot.AllowTls == 1;
        FirewallBox.SelectedIndex = (int)_snapshot.Firewall;
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535)
        {
            ServiceStatus.Text = "The port must be a whole number from 1 to 65535.";
            return;
        }
        ApplyButton.IsEnabled = false;
        // An empty password is left out by SetAsync, so the service keeps the old one.
        var message = await PelviliaServiceClient.SetAsync(new ServiceSettings
        {
            Enabled = EnabledBox.IsChecked,
            Port = port,
            Password = PasswordBox.Password,
            Privacy = PrivacyBox.IsChecked,
            AllowTls = AllowTlsBox.IsChecked,
            Firewall = (FirewallScope)FirewallBox.SelectedIndex,
        });
        ServiceStatus.Text = message ?? "The settings were applied.";
        if (message == null)
        {
            PasswordBox.Clear();
            // The install hands on whether the service was enabled, so the snapshot follows the change.
            _snapshot = await PelviliaServiceClient.GetAsync() ?? _snapshot;
        }
        ApplyButton.IsEnabled = true;
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        var (result, detail) = await UpdateChecker.CheckAsync(_licenseClient, _license);
        UpdateStatus.Text = detail;
        // Only a verified, newer release is kept for the install.
        _update = result is { Ok: true, HasTrustedManifest: true } && AppVersion.IsNewer(AppVersion.Current, result.Version) ? result : null;
        InstallButton.IsEnabled = _update != null;
        CheckButton.IsEnabled = true;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_update == null) return;
        InstallButton.IsEnabled = false;
        var progress = new Progress<string>(status => UpdateStatus.Text = status);
        var (started, detail) = await new UpdateApplier(_settings).ApplyAsync(_update, _snapshot?.Enabled == 1, progress);
        UpdateStatus.Text = detail;
        if (!started)
        {
            InstallButton.IsEnabled = true;
            return;
        }
        // The relaunched "--minimized --after-update" tray must be the first instance, so this one exits.
        AllowExit();
        Close();
    }

    private void StartAtLogon_Click(object sender, RoutedEventArgs e)
    {
        var enabled = StartAtLogonBox.IsChecked == true;
        AutostartHelper.SetEnabled(enabled);
        _settings.StartAtLogon = enabled;
        try { _settings.Save(); } catch { }
    }

    /// <summary>
    /// Puts back what the installer changed (it runs with STARTATLOGON=0 and the service stopped)
    /// and reports how the update went.
    /// </summary>
    private async Task ResumeAfterUpdateAsync()
    {
        var state = UpdateResumeState.TryLoad();
        var result = UpdateInstallResult.TryLoad();
        if (state == null) return;

        if (state.StartAtLogon)
        {
            AutostartHelper.SetEnabled(true);
            StartAtLogonBox.IsChecked = true;
        }
        if (state.WasEnabled && _snapshot != null)
        {
            var message = await PelviliaServiceClient.SetAsync(new ServiceSettings
            {
                Enabled = true,
                Port = _snapshot.Port,
                Privacy = _snapshot.Privacy == 1,
                AllowTls = _snapshot.AllowTls == 1,
                Firewall = _snapshot.Firewall,
            });
            if (message != null)
            {
                ServiceStatus.Text = message;
            }
            else
            {
                // The snapshot follows the change, as after Apply, since a later install hands it on.
                _snapshot.Enabled = 1;
                EnabledBox.IsChecked = true;
            }
        }

        if (result?.ExitCode == 0)
        {
            UpdateStatus.Text = $"Updated to LannoLio {result.Version}.";
        }
        else
        {
            var reason = result == null ? "no result came back from the installer"
                : result.Error ?? $"the installer exited with code {result.ExitCode}";
            UpdateStatus.Text = $"The update to {state.TargetVersion} failed: {reason}."
                + (string.IsNullOrEmpty(result?.Log) ? "" : $" Log: {result.Log}");
        }
        UpdateResumeState.Delete();
        UpdateInstallResult.Delete();
        ShowFromTray();
    }
}

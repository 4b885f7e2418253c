/*
 * Settings dialog that loads the NotifyPrefs values into its switches and seconds picker when
 * built, then writes each change straight back to NotifyPrefs from the toggle and selection
 * handlers. It also shows the version and the scheduler's pending count, and sends test
 * notifications and sample alerts. It runs the update check and download through App.Updater, and
 * offers logout and quit.
 */
using DingdingReminder.App.Platform;
using DingdingReminder.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DingdingReminder.App.Views;

public sealed partial class SettingsDialog : ContentDialog
{
    // 秒数选项的索引映射
    private static readonly int[] SecOptions = { 5, 10, 20, 30, 60 };

    public SettingsDialog()
    {
        InitializeComponent();
        NotifySwitch.IsOn = NotifyPrefs.Enabled;
        SoundSwitch.IsOn = NotifyPrefs.Sound;
        PanelSwitch.IsOn = NotifyPrefs.Panel;
        LaunchSwitch.IsOn = NotifyPrefs.LaunchAtLogin;
        var idx = Array.IndexOf(SecOptions, NotifyPrefs.PanelSeconds);
        // A stored value not in SecOptions (for example 15) gives IndexOf -1, so the picker falls
        // back to index 2, which shows 20 seconds.
        SecondsBox.SelectedIndex = idx >= 0 ? idx : 2;
        PanelSecPane.Visibility = NotifyPrefs.Panel ? Visibility.Visible : Visibility.Collapsed;
        VersionText.Text = "v" + UpdateChecker.CurrentVersion;
        // With no scheduler yet, the count reads 0.
        PendingText.Text = $"{App.Scheduler?.PendingCount ?? 0} 条已排";
        UpdateText.Text = "";
    }

    private void OnNotifyToggled(object sender, RoutedEventArgs e)
    {
        NotifyPrefs.Enabled = NotifySwitch.IsOn;
        // Sound can only be changed while notifications are on.
        SoundSwitch.IsEnabled = NotifySwitch.IsOn;
    }

    private void OnSoundToggled(object sender, RoutedEventArgs e)
        => NotifyPrefs.Sound = SoundSwitch.IsOn;

    private async void OnTestNotify(object sender, RoutedEventArgs e)
    {
        PendingText.Text = "发送中…";
        // The placeholder stays up while the test is sent, and the count is then refreshed.
        await Toast.SendTestAsync();
        PendingText.Text = $"{App.Scheduler?.PendingCount ?? 0} 条已排";
    }

    private void OnPanelToggled(object sender, RoutedEventArgs e)
    {
        NotifyPrefs.Panel = PanelSwitch.IsOn;
        PanelSecPane.Visibility = PanelSwitch.IsOn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSecondsChanged(object sender, SelectionChangedEventArgs e)
    {
        var idx = SecondsBox.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected, so the bounds check leaves the stored
        // value unchanged.
        if (idx >= 0 && idx < SecOptions.Length)
            NotifyPrefs.PanelSeconds = SecOptions[idx];
    }

    private void OnTryPanel(object sender, RoutedEventArgs e)
    {
        var secs = NotifyPrefs.PanelSeconds;
        // The sample alert uses the saved seconds both in its text and as its display time.
        App.ShowAlert("这是一条示例提醒", $"{secs} 秒后自动消失", secs);
    }

    private void OnLaunchToggled(object sender, RoutedEventArgs e)
        => NotifyPrefs.LaunchAtLogin = LaunchSwitch.IsOn;

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole check and download, and the finally block turns
        // it back on even after an early return or an exception.
        UpdateBtn.IsEnabled = false;
        UpdateText.Text = "正在检查…";
        try
        {
            var checker = App.Updater;
            var found = await checker.CheckAsync();
            if (!found)
            {
                // If no update is found, the checker's own status text explains why.
                UpdateText.Text = checker.StatusText;
                return;
            }
            var m = checker.Latest;
            if (m is null)
                return;
            UpdateText.Text = "正在下载 " + m.Version + "…";
            await checker.PrepareAsync(m);
            // Any stage other than Ready or Failed leaves the "downloading" text in place.
            if (checker.Stage == UpdateChecker.UpdateStage.Ready)
                UpdateText.Text = "新版本已就位，点「立即重启」生效";
            else if (checker.Stage == UpdateChecker.UpdateStage.Failed)
                UpdateText.Text = checker.StatusText;
        }
        finally
        {
            UpdateBtn.IsEnabled = true;
        }
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Hide();

    private void OnLogoutClicked(object sender, RoutedEventArgs e)
    {
        // The store is reset before the auth logout.
        App.Store.Reset();
        App.Auth.Logout();
        Hide();
    }

    private void OnQuitClicked(object sender, RoutedEventArgs e)
    {
        // The dialog is hidden first, then the app quits.
        Hide();
        App.QuitApp();
    }
}

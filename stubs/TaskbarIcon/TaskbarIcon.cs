// Stand-in for the TaskbarIcon control of H.NotifyIcon.WinUI, which is not served: the same XAML surface
// (LeftClickCommand, ContextFlyout's MenuFlyoutItems as the tray menu, Dispose), handed on to the
// H.NotifyIcon core package's Win32 TrayIconWithContextMenu.
using System.Runtime.InteropServices;
using System.Windows.Input;
using H.NotifyIcon.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace H.NotifyIcon;

public sealed partial class TaskbarIcon : Control, IDisposable
{
    public static readonly DependencyProperty LeftClickCommandProperty = DependencyProperty.Register(
        nameof(LeftClickCommand), typeof(ICommand), typeof(TaskbarIcon), new PropertyMetadata(null));

    public ICommand? LeftClickCommand
    {
        get => (ICommand?)GetValue(LeftClickCommandProperty);
        set => SetValue(LeftClickCommandProperty, value);
    }

    /// <summary>Tray tooltip.</summary>
    public string ToolTipText { get; set; } = "叮叮提醒";

    private TrayIconWithContextMenu? _icon;

    public TaskbarIcon()
    {
        // The menu is read once the XAML has filled ContextFlyout.
        Loaded += (_, _) => Create();
    }

    private void Create()
    {
        if (_icon is not null) return;
        // Tray callbacks come on the tray's message thread; commands run on the UI thread.
        var ui = DispatcherQueue;
        var menu = new PopupMenu();
        if (ContextFlyout is MenuFlyout flyout)
            foreach (var item in flyout.Items.OfType<MenuFlyoutItem>())
                menu.Items.Add(new PopupMenuItem(item.Text, (_, _) => ui.TryEnqueue(() => Run(item.Command, item.CommandParameter))));
        _icon = new TrayIconWithContextMenu("DingdingReminder") { Icon = LoadIcon(), ToolTip = ToolTipText, ContextMenu = menu };
        _icon.Create();
        _icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp) ui.TryEnqueue(() => Run(LeftClickCommand, null));
        };
    }

    private static void Run(ICommand? command, object? parameter)
    {
        if (command?.CanExecute(parameter) == true) command.Execute(parameter);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hinst, string name, uint type, int cx, int cy, uint load);
    [DllImport("user32.dll")]
    private static extern nint LoadIconW(nint hinst, nint name);

    /// <summary>Assets\app.ico beside the exe, else the system's application icon.</summary>
    private static nint LoadIcon()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10, LR_DEFAULTSIZE = 0x40;
        var h = File.Exists(path) ? LoadImage(0, path, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE) : 0;
        return h != 0 ? h : LoadIconW(0, 32512);   // IDI_APPLICATION
    }

    public void Dispose()
    {
        _icon?.Dispose();
        _icon = null;
    }
}

/*
 * Shows one reminder's title, date, weekday and time in a dialog and lets the user delete,
 * complete or edit it. Delete first swaps the visible panes for a confirmation pane, and only the
 * confirm button removes the item through the shared store. Complete and edit cancel the dialog's
 * default close and then hide it themselves.
 */
using System;
using DingdingReminder.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DingdingReminder.App.Views;

/// <summary>
/// 提醒详情 ContentDialog：编辑（主）/ 完成（次）/ 删除（二次确认）。
/// </summary>
public sealed partial class ReminderDetail : ContentDialog
{
    private readonly Reminder _item;

    public ReminderDetail(Reminder item)
    {
        InitializeComponent();
        _item = item;
        Fill();
    }

    private void Fill()
    {
        TitleText.Text = _item.Title;
        string? date = _item.DisplayDate;
        DateText.Text = date ?? "—";
        // A null or empty date gives a blank weekday, while a non-empty date that DateOnly.Parse
        // can't read throws here.
        WeekText.Text = date is { Length: > 0 }
            ? LunarLabel.WeekdayName(DateOnly.Parse(date)) : "";
        TimeText.Text = _item.Time;
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // 删除二次确认
        ReadPane.Visibility = Visibility.Collapsed;
        ActionsPane.Visibility = Visibility.Collapsed;
        ConfirmPane.Visibility = Visibility.Visible;
    }

    private void OnCancelDelete(object sender, RoutedEventArgs e) => RestoreActions();

    private async void OnConfirmDelete(object sender, RoutedEventArgs e)
    {
        // The dialog hides only after the store has finished removing the item.
        await App.Store.RemoveAsync(_item);
        Hide();
    }

    /// <summary>
    /// Undoes OnDelete's pane swap, returning to the read view and its action buttons.
    /// </summary>
    private void RestoreActions()
    {
        ConfirmPane.Visibility = Visibility.Collapsed;
        ReadPane.Visibility = Visibility.Visible;
        ActionsPane.Visibility = Visibility.Visible;
    }

    // 完成：取消默认关闭，完成后关对话框（完成≠删除）
    private async void OnCompleteClick(ContentDialog sender,
        ContentDialogButtonClickEventArgs args)
    {
        // Cancelling the built-in close keeps the dialog open until the store call returns, so
        // Hide runs only after completion.
        args.Cancel = true;
        await App.Store.CompleteAsync(_item);
        Hide();
    }

    // 编辑：收起详情，打开 NewReminderDialog 覆盖
    private void OnEditClick(ContentDialog sender,
        ContentDialogButtonClickEventArgs args)
    {
        args.Cancel = true;
        // Hiding comes before opening the edit dialog because WinUI allows only one ContentDialog
        // open at a time.
        Hide();
        NewReminderDialog.Open(_item);
    }
}

/*
 * Displays a dialog with a Growth's level name and quota text, copied once at construction, and
 * hides itself when the close handler runs.
 */
using DingdingReminder.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DingdingReminder.App.Views;

public sealed partial class GrowthCard : ContentDialog
{
    public GrowthCard(Growth growth)
    {
        InitializeComponent();
        LevelName.Text = growth.LevelName;
        QuotaText.Text = growth.QuotaText;
    }

    void OnCloseClicked(object sender, RoutedEventArgs e) => Hide();
}

/*
 * Shows a dialog that fetches a QR code image from the API on load and displays it, or shows an
 * error message instead. LoadQrAsync reads the "qrcode" property as a data URL, keeps only the
 * text after the first comma, base64-decodes it and sets it as the image source. Any exception is
 * logged and routed to ShowErr.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using DingdingReminder.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace DingdingReminder.App.Views;

public sealed partial class MiniProgramQrDialog : ContentDialog
{
    public MiniProgramQrDialog()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadQrAsync();
    }

    async Task LoadQrAsync()
    {
        try
        {
            var body = await App.Api.MpQrcodeAsync();
            string? dataUrl = body.TryGetProperty("qrcode", out var q) ? q.GetString() : null;
            if (string.IsNullOrEmpty(dataUrl)) { ShowErr("二维码格式不对"); return; }

            // data:image/png;base64,XXXX
            string payload = dataUrl.Contains(',') ? dataUrl[(dataUrl.IndexOf(',') + 1)..] : dataUrl;
            // Invalid base64 throws FormatException, which the catch below turns into the same
            // network-error message as a failed request.
            byte[] bytes = Convert.FromBase64String(payload);

            var bmp = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            bmp.SetSource(ms.AsRandomAccessStream());
            QrImage.Source = bmp;
            // The loader is hidden here only on success; every failure path hides it through
            // ShowErr.
            Loader.IsActive = false;
        }
        catch (Exception ex)
        {
            Log.W("[mp] 小程序码失败：" + ex.Message);
            ShowErr("二维码拿不到，检查下网络");
        }
    }

    void ShowErr(string msg)
    {
        Loader.IsActive = false;
        ErrText.Text = msg;
        ErrText.Visibility = Visibility.Visible;
    }

    void OnCloseClicked(object sender, RoutedEventArgs e) => Hide();
}

/*
 * Hosts the settings tabs and a license tab in one window whose own instance is the data context
 * for the license bindings, while the four settings views and the save panel share the settings
 * view model handed in by the opener. Every change reported by the license service resets the data
 * context to this window, so computed properties such as HasKey and the brushes are read again.
 * The license handlers await the service, report progress and results in one message line, and
 * clear the key box afterwards. A deactivation the service reports as not found can fall back,
 * after a confirm dialog, to removing only the local registration.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;

namespace GeoConverterJP.Views.Dialogs;

public partial class SettingsWindow : Window
{
    /// <summary>仕事場の「ライセンス」から開くときの行き先。直に開いた時は全般。</summary>
    public enum Page { General, Display, Map, Output, License, Mcp }

    /// <summary>
    /// Shared with the window that opened this one; the XAML reads license state through this
    /// property.
    /// </summary>
    public LicenseService License { get; }

    /// <summary>
    /// An empty masked key means no key is held, which hides the key row and disables the
    /// revalidate button.
    /// </summary>
    public bool HasKey => License.MaskedKey.Length > 0;
    public IBrush StatusBrush => StateBrush(License.IsUnlocked);
    /// <summary>
    /// When locked, the seat text uses the same error color as the status; when unlocked it is
    /// plain white or black to match the current theme.
    /// </summary>
    public IBrush EntryBrush => !License.IsUnlocked ? StateBrush(false)
        : Application.Current?.ActualThemeVariant == ThemeVariant.Dark ? Brushes.White : Brushes.Black;

    /// <summary>
    /// Builds a new brush on every call, choosing a success or error color with a separate shade
    /// for the dark theme; the theme is read only when a binding asks.
    /// </summary>
    static IBrush StateBrush(bool ok)
    {
        var dark = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
        return new SolidColorBrush(
            Color.Parse(ok ? dark ? "#6BD39A" : "#2F7D53" : dark ? "#FF6060" : "#B00000"));
    }

    /// <summary>
    /// Builds its own settings and license service, so nothing is shared with another window.
    /// </summary>
    public SettingsWindow()
        : this(new SettingsViewModel(new AppSettings()), new LicenseService())
    {
    }

    /// <summary>設定を開く窓からの呼出し。ひとつの状態を共有する。</summary>
    public SettingsWindow(SettingsViewModel settings, LicenseService license)
    {
        License = license;
        DataContext = this;
        InitializeComponent();

        // 設定の各タブは、それを開いた窓のものを共有する（二重に持たない）。
        foreach (var view in new[] { generalView, displayView, mapView, outputView })
            view.DataContext = settings;
        // Overrides the window context because the Save command and Status live on the settings
        // view model.
        savePanel.DataContext = settings;
        // 「保存」は設定のタブにだけ意味がある。
        tabs.SelectionChanged += (_, _) => savePanel.IsVisible =
            !Equals(tabs.SelectedItem, licenseTab) && !Equals(tabs.SelectedItem, mcpTab);

        // Each icon is chosen by a string name given to LicenseIcons.
        LicenseIcons.Apply(removeIcon, "delete");
        LicenseIcons.Apply(activateIcon, "key");
        LicenseIcons.Apply(revalidateIcon, "sync");
        LicenseIcons.Apply(deactivateIcon, "unlink");
        LicenseIcons.Apply(buyIcon, "cart");

        // The translation callback returns the Japanese text unchanged; the trailing text asks the
        // user to add an allowed folder before setup.
        mcpTab.Content = new McpSetupPanel(
            new AiToolSetup("lanraro", "ugc", "gcvd", AppVersion(),
                typeof(SettingsWindow).Assembly),
            (ja, _) => ja, "LanraRo",
            "「設定」の前に、許可フォルダを 1 つ以上足してください（無いと設定できません）。"
            + "ファイルを使わない 1 点ずつの計算（座標変換・地震の補正・ジオイドなど）は、"
            + "どのフォルダを足しても使えます。");

        // Any property change, whatever its name, triggers a full rebind.
        License.PropertyChanged += (_, _) => OnPropertyChangedAll();
    }

    static string AppVersion()
    {
        var version = typeof(SettingsWindow).Assembly.GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    void OnPropertyChangedAll()
    {
        // Setting null and then this window again makes every binding re-read, because the window
        // raises no change notifications of its own.
        DataContext = null;
        DataContext = this;
    }

    void SetMessage(string? text, bool error)
    {
        // Null or empty text hides the line; the color follows the error flag.
        messageText.Text = text ?? "";
        messageText.IsVisible = !string.IsNullOrEmpty(text);
        messageText.Foreground = StateBrush(!error);
    }

    async void OnActivate(object? sender, RoutedEventArgs e)
    {
        // A null box sends an empty key; the device label joins the machine name and the OS
        // platform.
        var key = keyBox.Text?.Trim() ?? "";
        SetMessage("確認しています…", false);
        var (ok, message) = await License.ActivateAsync(key,
            $"{Environment.MachineName} / {Environment.OSVersion.Platform}");
        // The box is cleared whether or not activation succeeded.
        keyBox.Text = "";
        SetMessage(ok ? "登録しました。" : message, !ok);
    }

    async void OnRevalidate(object? sender, RoutedEventArgs e)
    {
        SetMessage("確認しています…", false);
        var (ok, message) = await License.ValidateAsync();
        SetMessage(ok ? "確認しました。" : message, !ok);
    }

    async void OnDeactivate(object? sender, RoutedEventArgs e)
    {
        var result = await License.DeactivateAsync();
        // 外しに失敗しても、同じキーを抱えたままでいさせない。
        keyBox.Text = "";
        // On cancel the error stays shown; when confirmed, only the local registration for
        // result.Target is removed, and a null return means success.
        if (result.NotFound)
        {
            SetMessage(result.Error, true);
            if (!await ConfirmAsync(
                    "このパソコンの登録だけを消しますか？",
                    result.Error + "\n\n消すと、このパソコンでは未登録になります（ライセンスの窓口には伝えません）。"))
                return;
            var done = await License.RemoveLocalOnlyAsync(result.Target);
            SetMessage(done ?? "このパソコンの登録を消しました。",
                error: done != null);
            return;
        }
        // A null Error here means the key was removed.
        SetMessage(result.Error ?? "このパソコンから外しました。", result.Error != null);
    }

    async System.Threading.Tasks.Task<bool> ConfirmAsync(string title, string message)
    {
        // Stays false unless the remove button is clicked, so closing the dialog any other way
        // counts as no.
        var yes = false;
        var dialog = new Window { Title = title, Width = 440,
            SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var ok = new Button { Content = "消す", MinWidth = 90 };
        ok.Classes.Add("btn");
        ok.Classes.Add("btn-red");
        // Being both default and cancel, Enter and Escape both decline.
        var cancel = new Button { Content = "キャンセル", MinWidth = 90,
            IsCancel = true, IsDefault = true };
        cancel.Classes.Add("btn-soft");
        ok.Click += (_, _) => { yes = true; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        dialog.Content = new StackPanel { Margin = new Thickness(18), Spacing = 14,
            Children = {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                buttons
            }};
        await dialog.ShowDialog(this);
        return yes;
    }

    /// <summary>直接開くときに、頼まれたタブを見せる。</summary>
    public void Select(Page page) =>
        tabs.SelectedItem = page switch
        {
            Page.Display => displayTab,
            Page.Map => mapTab,
            Page.Output => outputTab,
            Page.License => licenseTab,
            Page.Mcp => mcpTab,
            _ => generalTab,
        };

    /// <summary>
    /// Passes the checkout URL from the license service to AppPaths.OpenUrl.
    /// </summary>
    void OnBuy(object? sender, RoutedEventArgs e) => AppPaths.OpenUrl(License.CheckoutUrl);

    // 「閉じる」は保存しない。設定の保存は「設定保存」でだけ行う。
    void OnClose(object? sender, RoutedEventArgs e) => Close();
}

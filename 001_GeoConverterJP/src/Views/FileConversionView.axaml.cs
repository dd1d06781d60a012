/*
 * Connects a file-conversion screen to its view model and the hosting window. On every DataContext
 * change it gives the view model delegates for file pickers, folder pickers and text sheets, and
 * subscribes to its log list so new entries scroll into view. Click handlers open dialogs owned by
 * the hosting window and pass them the view model, so those dialogs read and change its state.
 * Other handlers send format, file-name and display-mode choices back to the view model. Most
 * actions quietly do nothing when there is no view model or the control is not inside a Window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views.Dialogs;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace GeoConverterJP.Views;

public partial class FileConversionView : UserControl
{
    /// <summary>
    /// Current view model, kept so the log handler can be detached from it when the DataContext is
    /// replaced.
    /// </summary>
    FileConversionViewModel? _vm;

    /// <summary>ダイアログの “親” にするメインウィンドウ。毎回引く</summary>
    Window? Owner => TopLevel.GetTopLevel(this) as Window;

    public FileConversionView()
    {
        InitializeComponent();
        // The unsubscribe must run before _vm is reassigned, because after that the old instance
        // can no longer be reached.
        DataContextChanged += (_, _) =>
        {
            // 抜いておかないと前の画面のログが足し続けられる
            if (_vm != null)
            {
                _vm.Logs.CollectionChanged -= OnLogsChanged;
            }
            _vm = DataContext as FileConversionViewModel;
            if (_vm == null)
            {
                // A DataContext of another type leaves _vm null, so every handler below takes its
                // early return.
                return;
            }

            // The view model calls these to get paths; each returns null on cancel or when the
            // pick has no local path.
            _vm.PickInputFile = PickInputFileAsync;
            _vm.PickOutputFolder = PickOutputFolderAsync;
            _vm.PickAnyFile = PickAnyFileAsync;
            _vm.ShowText = (title, text) =>
            {
                // Owner is looked up when the text is shown, so the call is dropped if the control
                // is no longer in a Window.
                if (Owner is { } owner) TextSheetWindow.Show(owner, title, text, false, "text", true);
            };
            // ログが足されるたびに一番下へ送る
            _vm.Logs.CollectionChanged += OnLogsChanged;
            // Same steps as OnOpenAdditionalInfo, triggered from the view model; the lambda reads
            // the _vm field when invoked, not when assigned.
            _vm.RequestAdditionalInfo = () =>
            {
                if (_vm is { } vm && Owner is { } owner && vm.HasInput)
                {
                    // 出力プレビュー上の赤帯を出しっぱなしにしない。
                    vm.CloseErrorCommand.Execute(null);
                    new AdditionalInfoWindow(vm, AdditionalInfoWindow.Mode.Input).ShowDialog(owner);
                }
            };
        };
    }

    /// <summary>
    /// Posting at Background priority lets pending layout run first, so the scroll extent already
    /// includes the added entry.
    /// </summary>
    void OnLogsChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(logScroller.ScrollToEnd,
            Avalonia.Threading.DispatcherPriority.Background);

    /// <summary>変換するファイルを選ぶ。座標データ用のフィルタ付き、dm も通す</summary>
    async Task<string?> PickInputFileAsync()
    {
        // A detached control has no TopLevel and is treated like a cancelled pick.
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "変換するファイルを選ぶ",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("座標データ") { Patterns = new[]
                    { "*.csv", "*.txt", "*.sim", "*.sima", "*.kml", "*.kmz", "*.geojson", "*.json", "*.gpx", "*.gpkg", "*.zip", "*.shp", "*.xml", "*.dxf", "*.gml", "*.tfw", "*.jgw", "*.pgw", "*.wld", "*.tif", "*.tiff", "*.las", "*.dm" } },
                FilePickerFileTypes.All,
            },
        });
        // With AllowMultiple false only the first item matters; an empty result on cancel gives
        // null.
        return picked.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>「ファイルの中身を見る」で出すもの。フィルタで絞らず全部出す</summary>
    async Task<string?> PickAnyFileAsync()
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "内容を見るファイルを選ぶ",
            AllowMultiple = false,
        });
        return picked.FirstOrDefault()?.TryGetLocalPath();
    }

    async Task<string?> PickOutputFolderAsync()
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "出力フォルダーを選ぶ",
            AllowMultiple = false,
        });
        return picked.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// The HasInput guard keeps the dialog closed until an input is loaded; ShowDialog is not
    /// awaited, so the handler returns at once.
    /// </summary>
    void OnOpenAdditionalInfo(object? sender, RoutedEventArgs e)
    {
        if (_vm != null && Owner is { } owner && _vm.HasInput)
        {
            _vm.CloseErrorCommand.Execute(null);
            new AdditionalInfoWindow(_vm, AdditionalInfoWindow.Mode.Input).ShowDialog(owner);
        }
    }

    /// <summary>
    /// Output mode has no HasInput check, unlike the input mode above.
    /// </summary>
    void OnOpenOutputSidecar(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null && Owner is { } owner)
            new AdditionalInfoWindow(_vm, AdditionalInfoWindow.Mode.Output).ShowDialog(owner);
    }

    void OnOpenHelmert(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null && Owner is { } owner)
            new HelmertWindow(_vm).ShowDialog(owner);
    }

    /// <summary>
    /// The tile calculator takes no view model and is opened modeless, so the main window stays
    /// usable.
    /// </summary>
    void OnOpenTileCalc(object? sender, RoutedEventArgs e)
    {
        if (Owner is { } owner) new TileCalcWindow().Show(owner);
    }

    async void OnOpenSamples(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || Owner is not { } owner) return;
        // 開くたびにフォルダーを読み取りに行く
        _vm.RefreshSampleFiles();
        var items = _vm.SampleFiles.Select(c => new PickerItem { Label = c.Label, Value = c.Value }).ToList();
        // The placeholder has a null Value, so choosing it yields a null path, which is ignored
        // below.
        if (items.Count == 0)
        {
            items.Add(new PickerItem
            {
                Label = "サンプルが見つかりません",
                Detail = FileConversionViewModel.SampleDirectory,
                Value = null,
            });
        }
        var (ok, path) = await ListPickerWindow.PickAsync<string>(owner, "サンプルを選択", items, "閉じる");
        // A file loads only when the picker reports success and the path is not null.
        if (ok && path is not null) _vm.LoadFile(path);
    }

    void OnOpenFormatMenu(object? sender, RoutedEventArgs e)
    {
        if (_vm == null || sender is not Button b)
        {
            return;
        }
        // A new flyout is built on each click so the check mark follows the current
        // SelectedOutputFormat.
        var flyout = new MenuFlyout { Placement = PlacementMode.Bottom };
        foreach (var c in _vm.OutputFormats)
        {
            var item = new MenuItem
            {
                // 見える名前に拡張子を足す
                Header = $"{c.Label}（.{Formats.GeoFileFormatInfo.FileExtension(c.Value)}）",
                Command = _vm.SelectFormatCommand,
                CommandParameter = c,
                Icon = c == _vm.SelectedOutputFormat
                    ? new Projektanker.Icons.Avalonia.Icon { Value = "mdi-check" }
                    : null,
            };
            flyout.Items.Add(item);
        }
        flyout.ShowAt(b);
    }

    /// <summary>出力ファイル名の形をいじる</summary>
    async void OnEditFileName(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || Owner is not { } owner) return;
        // The preview is refreshed only when the dialog returns true.
        if (await OutputRuleWindow.ShowAsync(owner, _vm))
        {
            // 出力ファイル名の方針は, 詳細ウィンドウから変わる設定なので, 出力プレビューに反映する
            _vm.RefreshOutput();
        }
    }

    void OnDisplayModeDd(object? sender, RoutedEventArgs e)
    {
        // Only "DD" and "DMS" are ever set from this view.
        if (_vm is not null) _vm.CoordinateDisplayMode = "DD";
    }

    void OnDisplayModeDms(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null) _vm.CoordinateDisplayMode = "DMS";
    }
}

/*
 * Code-behind for the conversion tab that opens modal list pickers for datum and zone choices and
 * passes each confirmed choice to the ConversionViewModel, which does the actual work. Every
 * handler resolves the view model from DataContext and the owning Window first, and does nothing
 * if either is missing. Rows are identified by number: 1 is the input, 2 is the selected output,
 * and additional rows carry their own number in ConversionRowDisplay.Row. A picker result is
 * applied only when PickAsync reports that a value was set. Pressing Enter in the input runs the
 * convert command.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using GeoConverterJP.ViewModels;
using GeoConverterJP.Views.Dialogs;
using IxbeVo.Desktop;

namespace GeoConverterJP.Views
{
    /// <summary>
    /// 座標変換タブの View。測地系・系（投影）の選択ダイアログや
    /// 変換詳細の表示を担当し、処理は ViewModel に委譲する。
    /// </summary>
    public partial class ConversionView : UserControl
    {
        public ConversionView()
        {
            InitializeComponent();
        }

        private ConversionViewModel? Vm => DataContext as ConversionViewModel;
        /// <summary>
        /// Null when the top level is not a Window, for example when the view is not yet attached;
        /// the dialog handlers then return early.
        /// </summary>
        private Window? Owner => TopLevel.GetTopLevel(this) as Window;

        /// <summary>
        /// Index 0 is empty so that zone number i maps directly to ZoneAreas[i] for i from 1 to 19.
        /// </summary>
        private static readonly string[] ZoneAreas =
        {
            "", "長崎県・鹿児島県", "福岡・佐賀・長崎・熊本・大分・宮崎・鹿児島",
            "山口・広島", "香川・徳島・愛媛・高知", "兵庫・岡山",
            "京都・大阪・和歌山・奈良・滋賀・福井・三重", "石川・富山", "新潟・長野",
            "東京・神奈川・千葉・埼玉・茨城・栃木・群馬・福島",
            "青森・秋田・岩手・山形・宮城", "北海道（西・南・中央部）",
            "北海道（北・東部）", "鹿児島県（離島部）", "沖縄県（本島周辺）",
            "沖縄県（先島諸島）", "沖縄県（大東島周辺）", "東京都（小笠原村部）",
            "東京都（南鳥島）", "東京都（沖ノ鳥島）",
        };

        /// <summary>
        /// Detail uses the invariant culture with six decimals, so a decimal point is always shown
        /// whatever the user's locale.
        /// </summary>
        internal static PickerItem Item(PresetCoordinate p)
            => new()
            {
                Label = p.DisplayNameWithZone,
                Detail = string.Format(CultureInfo.InvariantCulture, "{0:F6}, {1:F6}", p.Latitude, p.Longitude),
                Value = p
            };

        // --- 測地系・系（投影）の対話 ----------

        private static ConversionRowDisplay? RowOf(object? sender)
            => (sender as Control)?.DataContext as ConversionRowDisplay;

        /// <summary>
        /// WGS84 is offered only when includeWgs84 is true, which only the input picker passes. In
        /// addMode nothing is preselected, because a new row has no current datum.
        /// </summary>
        private static IReadOnlyList<PickerItem> DatumItems(Datum? current, bool includeWgs84, bool addMode)
            => ConversionViewModel.AvailableDatums
                .Where(d => d != Datum.Wgs84 || includeWgs84)
                .Select(d => new PickerItem
                {
                    Label = d.DisplayName(),
                    Value = d,
                    IsSelected = !addMode && current == d
                })
                .ToList();

        /// <summary>
        /// The input picker uses a close button label rather than cancel, and its list includes
        /// WGS84.
        /// </summary>
        private async void OnInputDatumClick(object? sender, RoutedEventArgs e)
        {
            if (Vm is not { } vm || Owner is not { } owner) return;
            var (set, datum) = await ListPickerWindow.PickAsync<Datum>(
                owner, "入力測地系を選択", DatumItems(vm.InputRef.Datum, true, false), "閉じる");
            if (set) vm.SetInputDatum(datum);
        }

        private async void OnSelectedDatumClick(object? sender, RoutedEventArgs e)
        {
            if (Vm is not { } vm || Owner is not { } owner) return;
            var (set, datum) = await ListPickerWindow.PickAsync<Datum>(
                owner, "測地系を選択", DatumItems(vm.SelectedRef.Datum, false, false), "キャンセル");
            if (set) vm.SetSelectedDatum(datum);
        }

        private async void OnAdditionalDatumClick(object? sender, RoutedEventArgs e)
        {
            // RowOf reads the ConversionRowDisplay from the clicked control's DataContext, so the
            // handler only works when the button is inside a row template.
            if (Vm is not { } vm || Owner is not { } owner || RowOf(sender) is not { } row) return;
            var (set, datum) = await ListPickerWindow.PickAsync<Datum>(
                owner, "測地系を変更", DatumItems(row.CoordRef.Datum, false, false), "キャンセル");
            if (set) vm.UpdateAdditionalDatum(row.Row, datum);
        }

        private async void OnAddSystemClick(object? sender, RoutedEventArgs e)
        {
            if (Vm is not { } vm || Owner is not { } owner) return;
            var (set, datum) = await ListPickerWindow.PickAsync<Datum>(
                owner, "座標系を追加", DatumItems(null, false, true), "キャンセル");
            // The chosen datum starts a new additional row, and the view model decides that row's
            // zone.
            if (set) vm.AddAdditionalSystem(datum);
        }

        private void OnRemoveClick(object? sender, RoutedEventArgs e)
        {
            if (Vm is not { } vm || RowOf(sender) is not { } row) return;
            vm.RemoveAdditionalSystem(row.Row);
        }

        private static IReadOnlyList<PickerSection> ZoneSections(int row, CoordRef current)
        {
            // The local Item marks as selected the entry whose zone equals the row's current zone,
            // so the picker opens on the present choice.
            PickerItem Item(Zone z, string label) => new()
            { Label = label, Value = z, IsSelected = current.Zone == z };

            bool allowAuto = row != 1;                      // 入力行は Auto 不可
            bool allowUtm = current.Datum != Datum.Tokyo;   // 東京測地系では UTM 不可

            // The geographic (latitude and longitude) option always comes first, in a section
            // without a title.
            var sections = new List<PickerSection>
            {
                new()
                {
                    Items = new List<PickerItem> { Item(Zone.Geographic, "地理座標（緯度経度）") }
                }
            };

            var jp = new List<PickerItem>();
            if (allowAuto) jp.Add(Item(Zone.JpAuto, "Auto（座標から自動判定）"));
            // For i = 9 the label reads "9系（東京・神奈川・…）", taking the area text from ZoneAreas[9].
            for (int i = 1; i <= 19; i++)
                jp.Add(Item(Zone.Jp(i), $"{i}系（{ZoneAreas[i]}）"));
            sections.Add(new PickerSection { Title = "平面直角座標系", Items = jp });

            if (allowUtm)
            {
                var utm = new List<PickerItem>();
                if (allowAuto) utm.Add(Item(Zone.UtmAuto, "UTM Auto（経度から自動判定）"));
                // UTM zones 51N to 56N are offered, and each label shows the central meridian
                // truncated to whole degrees by the int cast.
                for (int n = 51; n <= 56; n++)
                    utm.Add(Item(Zone.Utm(n), $"UTM {n}N（中央経線 {(int)UtmProjection.CentralMeridian(n)}°E）"));
                sections.Add(new PickerSection { Title = "UTM座標系", Items = utm });
            }

            return sections;
        }

        private async Task PickZoneAsync(int row, CoordRef current)
        {
            if (Vm is not { } vm || Owner is not { } owner) return;
            var (set, zone) = await ListPickerWindow.PickAsync<Zone>(owner, "系（投影）を選択", ZoneSections(row, current), "キャンセル");
            // The row number tells UpdateZone which of input, selected or additional row to
            // change.
            if (set) vm.UpdateZone(row, zone);
        }

        private async void OnInputZoneClick(object? s, RoutedEventArgs e)
        { if (Vm is { } vm) await PickZoneAsync(1, vm.InputRef); }

        private async void OnSelectedZoneClick(object? s, RoutedEventArgs e)
        { if (Vm is { } vm) await PickZoneAsync(2, vm.SelectedRef); }

        /// <summary>
        /// Additional rows pass their own row number and CoordRef, so one picker serves every extra
        /// row.
        /// </summary>
        private async void OnAdditionalZoneClick(object? s, RoutedEventArgs e)
        { if (RowOf(s) is { } row) await PickZoneAsync(row.Row, row.CoordRef); }

        private void OnDetailClick(object? sender, RoutedEventArgs e)
        {
            if (Vm is not { } vm || Owner is not { } owner) return;
            if (!vm.RequestDetail()) return;   // 未完了ならダイアログを開かない
            // Saving or editing in the sheet depends on LicenseGate.IsOpen, and the file name is
            // suggested by the view model.
            TextSheetWindow.Show(owner, "変換詳細（編集可）", vm.DetailText,
                LicenseGate.IsOpen, vm.DetailDefaultFilename, false);
        }

        private void OnInputKeyDown(object? sender, KeyEventArgs e)
        {
            // The command runs only if CanExecute allows it, and the key is marked handled only
            // then, so Enter keeps its normal behaviour when no conversion can run.
            if (e.Key == Key.Enter && Vm is { } vm && vm.ConvertCommand.CanExecute(null))
            {
                vm.ConvertCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}

/*
 * Turns the JSON handed over by the command-line tool into what the window shows. ApplyUgcOpen
 * reads open.command, open.cwd and open.args and sends each command to its own handler. Results
 * tied to files go through LoadIntoFileConversion into the file conversion view, and a single
 * point goes into the Conversion view. Measurements, geometry sums, diffs and spot reports become
 * a titled list plus a map overlay, which is built later by a callback handed to Map.ShowUgc. The
 * constructor links the child view models so that map, conversion and file conversion stay in
 * step, and it saves settings once changes pause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;
using GeoConverterJP.Services;
using IxbeVo.Logging;

namespace GeoConverterJP.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Index of the visible tab. Handlers set it to 0 after drawing on the map, to 1 after loading
    /// a point into Conversion, and to 2 for info and heatmaps.
    /// </summary>
    [ObservableProperty] private int selectedTab;

    /// <summary>
    /// Loads settings once and passes that one AppSettings object to every child view model, so all
    /// of them and the save trigger below work on the same instance.
    /// </summary>
    public MainWindowViewModel()
    {
        Settings = SettingsStore.Load();
        // Only FileConversion gets this transformer; LoadFeatures creates its own for every file
        // it reads.
        var transformer = new IxbeVoTransformer();
        Conversion = new ConversionViewModel(Settings);
        FileConversion = new FileConversionViewModel(Settings, transformer);
        Map = new MapViewModel(Settings);
        Info = new InfoViewModel();
        SettingsVm = new SettingsViewModel(Settings);

        // Any settings change, from any view, starts the delayed save in ScheduleSaveSettings.
        Settings.PropertyChanged += (_, _) => ScheduleSaveSettings();
        // MapUpdated only moves the map marker (false) and leaves the tab alone; MapRequested
        // passes true and also switches to the map tab.
        Conversion.MapUpdated += req => Map.ShowConversionLocation(req, false);
        Conversion.MapRequested += req =>
        {
            Map.ShowConversionLocation(req, true);
            SelectedTab = 0;
        };
        // Before the file conversion window opens, the CRS currently chosen in Conversion is
        // copied into it, so both views start from the same input and outputs.
        Conversion.FileConversionRequested += (inputRef, refs) =>
        {
            FileConversion.SyncInputRef(inputRef);
            FileConversion.SyncOutputRefs(refs);
            OpenFileConversion?.Invoke();
        };
        // Draws the file result on the map, switches to the map tab and brings the main window
        // forward, because the file conversion view may be in another window.
        FileConversion.ShowOnMap = data =>
        {
            Map.ShowFileConversion(data);
            SelectedTab = 0;
            BringMainToFront?.Invoke();
        };
        // The map's own "file conversion" action goes through Conversion's command, so it takes
        // the same CRS sync path as above.
        Map.OpenFileConversion = () => Conversion.OpenFileConversionCommand.Execute(null);
        Map.InspectRequested = InspectAt;
        // Initial sync, so file conversion begins with Conversion's input CRS and output list
        // before either one changes.
        FileConversion.SyncInputRef(Conversion.InputRef);
        FileConversion.SyncOutputRefs(Conversion.CurrentOutputRefs());

        // A notice from loading settings is posted to the UI thread, so it shows only after the
        // constructor has returned and Conversion and Map are set.
        SettingsStore.SaveStateChanged += OnSettingsSaveStateChanged;
        if (SettingsStore.LoadNotice is { } loadNotice)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => Notice(loadNotice));
    }

    private void OnSettingsSaveStateChanged()
    {
        // 退避や復元通知は保存が走った後に決まる。次の変更を待たずに
        // ヘルプ欄へ届くよう、UI スレッドで受け取ってその場で表示する。
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (SettingsStore.TakeNotice() is { } notice)
                Notice(notice);
        });
    }

    /// <summary>
    /// Set by the view. Callers here always invoke it with ?., so nothing fails if it is left
    /// unset.
    /// </summary>
    public System.Action OpenFileConversion { get; set; } = null!;

    public System.Action? BringMainToFront { get; set; }

    public FileConversionViewModel FileConversion { get; }
    public MapViewModel Map { get; }
    public AppSettings Settings { get; }
    public ConversionViewModel Conversion { get; }
    public InfoViewModel Info { get; }
    public SettingsViewModel SettingsVm { get; }

    public string Title => $"UwGCnv {AppInfo.VersionShort}";
    public string ShortCredit => IxbeVo.Desktop.GsiAttribution.ShortCredit;
    public string PublicSurveyNotice => IxbeVo.Desktop.GsiAttribution.PublicSurveyNotice;

    public void SaveSettings() => SettingsStore.Save(Settings);

    /// <summary>
    /// Counts save requests. Only the delayed request whose number is still the newest goes on to
    /// save.
    /// </summary>
    private int _saveSerial;

    /// <summary>
    /// Debounces saving: every change bumps the counter, waits 500 ms, and saves only if no later
    /// change came in. Example: three changes within 200 ms take serials 1, 2, 3; the first two
    /// find the counter at 3 and do nothing, so one save runs about 500 ms after the last change.
    /// </summary>
    private async void ScheduleSaveSettings()
    {
        var serial = ++_saveSerial;
        await Task.Delay(500);
        if (serial == _saveSerial)
            Avalonia.Threading.Dispatcher.UIThread.Post(SaveSettings);
    }

    /// <summary>ugc の結果の一覧を窓に出す。未設定なら先頭のファイルを開く。</summary>
    public System.Action<UgcFileListViewModel>? OpenUgcFileList { get; set; }

    /// <summary>
    /// Entry point for a hand-over. A missing open object yields an empty command, which does
    /// nothing. Any exception in a handler, such as GetValue meeting a node of another type or a
    /// missing "file" entry, is logged in full and shown as a short notice.
    /// </summary>
    public void ApplyUgcOpen(JsonObject o)
    {
        var open = o["open"] as JsonObject;
        var command = open?["command"]?.GetValue<string>() ?? "";
        // Relative paths in the hand-over are resolved against this directory, or against the
        // process's current directory when cwd is missing.
        var cwd = open?["cwd"]?.GetValue<string>() ?? Directory.GetCurrentDirectory();
        var args = open?["args"] as JsonObject ?? new JsonObject();
        Log.Info($"ugc -open: {command}");
        try
        {
            switch (command)
            {
                case "check":
                    OpenFiles(o, cwd, args, convert: false);
                    break;
                case "convert":
                    OpenFiles(o, cwd, args, convert: true);
                    break;
                case "acrs_show":
                    // The table name is the second positional argument. A trailing ".acrs" is cut
                    // off in any letter case, so "table.ACRS" becomes "table". The window always
                    // asks for the additional info here (alwaysAskInfo true).
                    if (Positional(args, 1) is { } table)
                    {
                        var name = table.EndsWith(".acrs", StringComparison.OrdinalIgnoreCase)
                            ? table[..^".acrs".Length]
                            : table;
                        LoadIntoFileConversion(Abs(cwd, name), null, true);
                    }
                    break;
                case "acrs_audit":
                    OpenList(o, "acrs audit の結果");
                    break;
                case "point":
                    OpenPoint(args);
                    break;
                // These commands only switch to the info tab; their result is not read.
                case "info" or "list":
                    SelectedTab = 2;
                    break;
                case "measure":
                    ShowMeasure(o);
                    break;
                case "geometry":
                    ShowGeometry(o, cwd, args);
                    break;
                case "diff":
                    ShowDiff(o, cwd, args);
                    break;
                // All three show a report for a single point, and ShowSpot picks the lines to
                // build from the command name.
                case "geoid" or "inspect" or "quake_at":
                    ShowSpot(o, command, args);
                    break;
                case "quake_max":
                    ShowQuakeMax(o);
                    break;
                case "quake_map":
                    ShowHeatmap(o["result"]?["image"]?.GetValue<string>());
                    break;
                // With no image name, ShowHeatmap only opens the info tab and expands the groups.
                case "quake_list":
                    ShowHeatmap(null);
                    break;
                case "":
                    break;
                default:
                    Notice($"コマンドからの引き渡しを読めませんでした（知らないコマンド: {command}）");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error($"ugc -open の表示で例外: {ex}");
            Notice($"コマンドからの引き渡しを表示できませんでした: {ex.Message}");
        }
    }

    /// <summary>
    /// 状態欄と地図の両方に同じ文を出す。
    /// </summary>
    public void Notice(string text)
    {
        Conversion.Status = text;
        Map.Notify(text, true);
    }

    /// <summary>check と convert の共通。</summary>
    private void OpenFiles(JsonObject o, string cwd, JsonObject args, bool convert)
    {
        // A missing or non-array "files" is treated as empty, and elements that are not objects
        // are dropped.
        var files = (o["files"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().ToList();
        if (files.Count == 0)
        {
            Notice("コマンドの結果にファイルがありません");
            return;
        }

        // Only check sends several files to the list window. Convert always opens the first file,
        // even when more are given.
        if (!convert && files.Count > 1)
        {
            // 検査が一覧を出したならその一覧を画面にも出す
            OpenList(o, "check の結果");
            return;
        }

        var first = files[0];
        // A relative path is resolved against the tool's cwd. A missing "file" throws here, and
        // ApplyUgcOpen catches it.
        var input = Abs(cwd, first["file"]!.GetValue<string>());
        var missing = MissingLabels(first);

        if (convert)
        {
            // The --to value is matched case-insensitively against each format's raw value. With
            // no match, FirstOrDefault gives the enum's default, and SupportsOutput then decides
            // whether anything is selected.
            if (Option(args, "--to") is { } to)
            {
                var fmt = GeoFileFormatInfo.AllCases.FirstOrDefault(f =>
                    string.Equals(GeoFileFormatInfo.RawValue(f), to, StringComparison.OrdinalIgnoreCase));
                if (GeoFileFormatInfo.SupportsOutput(fmt))
                    FileConversion.SelectOutputFormat(fmt);
            }
            if (first["outputCrs"]?.GetValue<string>() is { } outCrs)
            {
                // outputCrs may list several ids separated by commas. Unreadable ids are dropped,
                // and if none can be read the current output list stays.
                var refs = outCrs.Split(',').Select(ParseCrs).OfType<CoordRef>().ToList();
                if (refs.Count > 0) FileConversion.SyncOutputRefs(refs);
            }
        }

        // An empty missing list is passed as null, so no status line is written and the info
        // window is not forced open.
        LoadIntoFileConversion(input, missing.Count > 0 ? missing : null, false,
            Option(args, "--from") is { } from ? ParseCrs(from) : null);

        // 先頭以外を読んだことは画面にも出す
        var more = files.Count > 1 ? $"{files.Count} 件中 1 件目を開きました（{(convert ? "変換した結果の一覧は今後の版" : "")}）" : null;

        // ugc が書き出したファイルがあれば、それを地図に重ねる（画面では書き出し直さない）
        if (convert && first["output"]?.GetValue<string>() is { } output && File.Exists(output))
        {
            // Shows the file the tool already wrote instead of converting again. The optional note
            // is added to the status line after the path.
            var (data, suffixNote) = FileConversion.MapDataWithOutput(output);
            Map.ShowFileConversion(data);
            SelectedTab = 0;
            FileConversion.Status = $"ugc が書き出したファイル: {output}（画面では書き出し直していません）"
                + (suffixNote is null ? "" : $"。{suffixNote}");
        }
        else if (convert)
            FileConversion.Status = $"ugc の結果: {first["status"]?.GetValue<string>()}"
                + (first["error"]?.GetValue<string>() is { } e ? $"（{e}）" : "");

        if (more is not null)
            Notice(more.Replace("（）", ""));
    }

    /// <summary>
    /// 変換表の画面をひらき、読み込む。追加で聞く入出力の情報は、足りない情報があるときか
    /// <c>alwaysAskInfo</c> のときだけ窓を出す。
    /// </summary>
    private void LoadIntoFileConversion(string path, List<string>? missing, bool alwaysAskInfo, CoordRef? from = null)
    {
        // A missing file stops here, before the file conversion window is opened.
        if (!File.Exists(path))
        {
            Notice($"ファイルが見つかりません: {path}");
            return;
        }
        OpenFileConversion?.Invoke();
        FileConversion.LoadFile(path);
        // --from is applied only after the file loaded, and its CRS replaces whatever was set on
        // load.
        if (from is { } r && FileConversion.HasInput)
            ApplyFromToDraft(r);
        if (missing is { Count: > 0 })
            FileConversion.Status = $"コマンドの点検で足りない情報: {string.Join("・", missing)}。追加情報の窓で埋めてください。";
        // The window opens when labels are missing or when the caller always asks, and only if the
        // file loaded.
        if ((missing is { Count: > 0 } || alwaysAskInfo) && FileConversion.HasInput)
            // 窓を出す前にメイン窓に描かせる
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => FileConversion.RequestAdditionalInfo?.Invoke(),
                Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// --from の値を下書きへ置き、下書きを確定する。
    /// </summary>
    private void ApplyFromToDraft(CoordRef r)
    {
        var fc = FileConversion;
        // The three JGD2024 variants share the "JGD2024" datum entry, and the exact variant is
        // kept separately below. Any datum not listed here also falls back to "JGD2024".
        fc.DraftDatum = r.Datum switch
        {
            var d when d.IsJgd2024Family() => "JGD2024",
            Datum.Tokyo => "Tokyo",
            Datum.Jgd2000 => "JGD2000",
            Datum.Jgd2011 => "JGD2011",
            Datum.Wgs84 => "WGS84",
            _ => "JGD2024"
        };
        if (r.Datum.IsJgd2024Family())
            fc.DraftVariant = r.Datum.RawValue();
        // Only plane rectangular and UTM carry a zone number. Every other zone kind becomes
        // geographic, and DraftZone keeps its earlier value.
        switch (r.Zone.Kind)
        {
            case ZoneKind.Jp:
                fc.DraftSystem = "plane_rectangular";
                fc.DraftZone = r.Zone.Number;
                break;
            case ZoneKind.Utm:
                fc.DraftSystem = "utm";
                fc.DraftZone = r.Zone.Number;
                break;
            default:
                fc.DraftSystem = "geographic";
                break;
        }
        // Setting the draft fields alone changes nothing; this command commits them as the input
        // CRS.
        fc.ApplyDraftCommand.Execute(null);
    }

    /// <summary>
    /// Each row in the list opens its file with no missing labels and without forcing the info
    /// window.
    /// </summary>
    private void OpenList(JsonObject o, string title)
    {
        var files = (o["files"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().ToList();
        var vm = new UgcFileListViewModel(title, files,
            path => LoadIntoFileConversion(path, null, false));
        // Without a list window, only the first file opens, with its own missing labels passed on.
        if (OpenUgcFileList is { } open)
            open(vm);
        else if (files.FirstOrDefault()?["file"]?.GetValue<string>() is { } topPath)
            // 一覧の窓がないときは先頭を開く
            LoadIntoFileConversion(topPath, MissingLabels(files[0]), false);
    }

    /// <summary>
    /// <c>ugc point</c> の入力を手入力の画面へ載せて変換する。
    /// </summary>
    private void OpenPoint(JsonObject args)
    {
        // An unreadable "from" becomes null, and unreadable "to" ids are dropped, so the check
        // below sees only usable values.
        var from = ParseCrs(args["from"]?.GetValue<string>() ?? "");
        var to = (args["to"] as JsonArray ?? new JsonArray())
            .Select(x => ParseCrs(x?.GetValue<string>() ?? "")).OfType<CoordRef>().ToList();
        var xy = (args["values"] as JsonArray ?? new JsonArray())
            .Select(x => x!.GetValue<double>()).ToList();
        // Needs a readable source CRS, at least one target and exactly two coordinate values;
        // anything else gives one notice and stops.
        if (from is null || to.Count == 0 || xy.Count != 2)
        {
            Notice("コマンドからの引き渡しを読めませんでした（point の入力）");
            return;
        }
        // Height is optional, and a value that is not numeric is treated as absent.
        double? height = args["height"] is JsonValue hv && hv.TryGetValue<double>(out var h) ? h : null;
        // Only an explicit "TP" turns this off; a missing or other heightKind leaves it true.
        var heightIsEllipsoidal = args["heightKind"]?.GetValue<string>() != "TP";
        // The tab switches before the readiness check, so the notice shows on the conversion tab
        // too.
        SelectedTab = 1;
        if (Conversion.IsReady)
            Conversion.ApplyExternalPoint(from.Value, to, xy[0], xy[1], height, heightIsEllipsoidal);
        else
            Notice("変換データの準備ができていません");
    }

    /// <summary>ヒートマップ 1 枚を画面へ渡す。</summary>
    public System.Action<HeatmapItem>? OpenHeatmap { get; set; }

    /// <summary>
    /// <c>ugc geoid / inspect / quake at</c> の結果を一覧と地図へ出す。
    /// </summary>
    private void ShowSpot(JsonObject o, string command, JsonObject args)
    {
        // Nothing is shown unless the result holds a numeric JGD2011 lat/lon for the point.
        if (LatLon(o["point"]?["jgd2011"]) is not (var lat, var lon)) return;
        // Drops the word "at", so for "quake at" only the coordinates remain as positionals.
        var positionals = (args["positionals"] as JsonArray ?? new JsonArray())
            .Select(x => x?.GetValue<string>() ?? "").Where(x => x != "at").ToList();
        // Formats one shift event. Name, period, id and direction are written as raw JSON text,
        // and non-numeric distances come out as 範囲外.
        string Shift(JsonNode p) => $"{p["name"]}（{p["period"]}・{p["id"]}）: 水平 {FormatMeters(p["horizontal"])}・{p["direction"]}向き（北 {FormatMeters(p["north"])}・東 {FormatMeters(p["east"])}）";
        var opts = args["options"] as JsonObject;
        // When the point was given as two numbers with --from or --crs (tried in that order), it
        // is also loaded into Conversion with no output CRS. Numbers are parsed with the invariant
        // culture, so "35.5" works in any locale.
        if ((opts?["--from"]?.GetValue<string>() ?? opts?["--crs"]?.GetValue<string>()) is { } crs &&
            ParseCrs(crs) is { } sc &&
            positionals.Count == 2 &&
            double.TryParse(positionals[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sx) &&
            double.TryParse(positionals[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sy) &&
            Conversion.IsReady)
            Conversion.ApplyExternalPoint(sc, System.Array.Empty<CoordRef>(), sx, sy, null, true);
        var r = o["result"] as JsonObject ?? new JsonObject();
        var lines = new List<string>();
        // Adds the summary line for the event list (with the count of excluded areas), one line
        // per event, one per excluded area, and then the jgd2024c/jgd2024d shifts that are marked
        // available.
        void Quakes(JsonObject quake)
        {
            var events = quake["events"] as JsonArray ?? new JsonArray();
            var excluded = quake["excluded"] as JsonArray ?? new JsonArray();
            lines.Add((events.Count == 0 ? "この地点の地震時の補正: ありません"
                : $"この地点の地震時の補正（{events.Count} 件）") +
                (excluded.Count > 0 ? $"・対象外の区域 {excluded.Count} 件" : ""));
            foreach (var ev in events)
                lines.Add("  " + Shift(ev!) + (ev!["hole"] is not null
                    ? $" ※4 隅のうち {ev["holeCorners"]} 隅が対象外の区域（参考値）" : ""));
            foreach (var area in excluded)
                lines.Add("  " + area!["message"]);
            if (quake["current"] is JsonObject cur)
                foreach (var key in new[] { "jgd2024c", "jgd2024d" })
                    if (cur[key] is JsonObject it && (it["available"]?.GetValue<bool>() ?? false))
                        lines.Add($"{key} {it["label"]}: 水平 {FormatMeters(it["horizontal"])}");
        }
        switch (command)
        {
            case "geoid":
                lines.Add("ジオイド高 2011 " + FormatMeters(r["geoid2011"]));
                lines.Add("ジオイド高 2024 " + FormatMeters(r["geoid2024"]));
                if (r["diff"] is { } diff) lines.Add("差（2024 − 2011）" + FormatMeters(diff));
                break;
            case "inspect":
                if (r["planeRectangular"] is JsonObject pr)
                    lines.Add($"平面直角 第{pr["zone"]}系（jp:auto）X {FormatMeters(pr["x"])}  Y {FormatMeters(pr["y"])}（JGD2024）");
                if (r["utm"] is JsonObject ut)
                    lines.Add($"UTM {ut["zone"]} 帯");
                if (r["geoid"] is JsonObject geoid)
                    lines.Add("ジオイド高 2011 " + FormatMeters(geoid["geoid2011"]) + "・2024 " + FormatMeters(geoid["geoid2024"]));
                if (r["quake"] is JsonObject quake) Quakes(quake);
                break;
            // quake_at. An event inside its range shows its shift, an event out of range shows the
            // tool's message, and with no single event the whole result is read as an event list.
            default:
                if (r["event"] is JsonObject ev && (r["inRange"]?.GetValue<bool>() ?? false))
                    lines.Add(Shift(ev));
                else if (r["event"] is JsonObject)
                    lines.Add(r["message"]?.ToString() ?? "");
                else Quakes(r);
                break;
        }
        if (o["attribution"] is { } attr) lines.Add(attr.ToString());
        // Underscores become spaces in the title, so "quake_at" shows as "ugc quake at".
        ShowSpotLines("ugc " + command.Replace('_', ' '), lat, lon, lines);
    }

    /// <summary>地点の情報を一覧と地図へ出す（地点にピンを置く）。</summary>
    public void ShowSpotLines(string title, double lat, double lon, IReadOnlyList<string> lines)
    {
        // A fixed box of ±0.01° latitude and ±0.012° longitude around the point. Every row in the
        // list zooms to it.
        var box = new GeoBox(lat - 0.01, lon - 0.012, lat + 0.01, lon + 0.012);
        var pinText = string.Join("\n", lines);
        // The red pin carries every line of the report as its text.
        var pin = new MapPin(lat, lon, MapInk.Red, pinText, false, false, true);
        // The first line also serves as the subtitle, or an empty one when there are no lines.
        Map.ShowUgc(title, lines.Count > 0 ? lines[0] : "",
            lines.Select(l => new UgcListItem(l, box)), _ => new MapOverlay { Box = box },
            false, true, pin);
        SelectedTab = 0;
    }

    /// <summary>
    /// 地図右クリックの「この地点を調べる」。
    /// </summary>
    public void InspectAt(double lat, double lon)
    {
        try
        {
            // Clicked map coordinates are passed to the report as WGS84.
            var s = GeoConverterJP.Services.SpotReport.Build(Datum.Wgs84, lat, lon);
            ShowSpotLines("この地点を調べる", lat, lon, s.Lines);
        }
        catch (Exception ex)
        {
            Log.Error($"この地点を調べる: {ex}");
            Notice($"この地点を調べられませんでした: {ex.Message}");
        }
    }

    private void ShowQuakeMax(JsonObject o)
    {
        // Stops without a notice if "result" or a numeric max.lat/max.lon is missing.
        if (o["result"] is not JsonObject r ||
            LatLon(r["max"]) is not (var lat, var lon)) return;
        var m = (JsonObject)r["max"]!;
        // Counts as fixed data only when "earthquake" is explicitly false; a missing flag counts
        // as an earthquake. Fixed data labels the position JGD2024 and adds the vertical shift
        // when "up" is present.
        var dataFixed = r["earthquake"]?.GetValue<bool>() == false;
        var lines = new List<string>
        {
            dataFixed ? $"{r["name"]}（{r["id"]}）の全国最大" : $"{r["name"]}（{r["id"]}）の最大変動地点",
            $"水平 {m["horizontal"]} m（北 {m["north"]}・東 {m["east"]}・{m["direction"]}向き）" +
            (dataFixed && m["up"] is { } up ? $"・上下 {up} m" : ""),
            $"位置 {(dataFixed ? "JGD2024" : "JGD2011")} {m["lat"]}, {m["lon"]}（メッシュ {m["mesh"]}）",
            r["dataVersion"]?["short"] is { } d ? $"データ {d}" : ""
        };
        // Missing note or attribution gives an empty entry, and the filter below removes all empty
        // lines, including a missing data version.
        lines.Add(o["note"]?.ToString() ?? "");
        lines.Add(o["attribution"]?.ToString() ?? "");
        ShowSpotLines($"ugc quake max（{r["id"]}）", lat, lon,
            lines.Where(l => l.Length > 0).ToList());
    }

    /// <summary>
    /// 地震時の補正のヒートマップ。情報の画面を開き、画像の名前が渡されたときはその画像を開く。
    /// </summary>
    private void ShowHeatmap(string? image)
    {
        SelectedTab = 2;
        // Expands every group that holds an image whose name starts with either prefix. This also
        // runs when no image was named.
        foreach (var g in Info.HeatmapGroups)
            if (g.Items.Any(i => i.ImageName.StartsWith("datum_jgd2011", StringComparison.Ordinal) ||
                                 i.ImageName.StartsWith("datum_jgd2024b", StringComparison.Ordinal)))
                g.IsExpanded = true;
        if (image is null) return;
        // The image is found by exact, case-sensitive name across all groups.
        var item = Info.HeatmapGroups.SelectMany(g => g.Items).FirstOrDefault(i => i.ImageName == image);
        if (item is null) { Notice("この地震のヒートマップの画像はありません"); return; }
        OpenHeatmap?.Invoke(item);
    }

    /// <summary>距離。2 点を結ぶ線と、両端の点。</summary>
    private void ShowMeasure(JsonObject o)
    {
        if (o["result"] is not JsonObject r) return;
        // A "destination" result (a direct problem) is used before "point2". Without both
        // endpoints nothing is shown.
        if (LatLon(r["point1"]) is not { } p1 || LatLon(r["destination"] ?? r["point2"]) is not { } p2) return;
        var lines = new List<string>();
        // Adds a line only when the key holds a number, written with a fixed count of decimals in
        // the invariant culture, so missing quantities leave no line.
        void Add(string label, string key, int digits, string unit)
        {
            if (r[key] is JsonValue v && v.TryGetValue<double>(out var d))
                lines.Add(label + " " + d.ToString("F" + digits, System.Globalization.CultureInfo.InvariantCulture) + unit);
        }
        Add("測地線長", "geodesicDistance", 3, " m");
        Add("平面距離", "gridDistance", 3, " m");
        Add("3 次元の距離", "slopeDistance", 3, " m");
        Add("距離", "distance", 3, " m");
        Add("方位角 1→2", "azimuth12", 6, "°");
        Add("方位角 2→1", "azimuth21", 6, "°");
        Add("方向角 1→2", "directionAngle12", 6, "°");
        Add("方向角 2→1", "directionAngle21", 6, "°");
        Add("縮尺係数 1", "scaleFactor1", 9, "");
        Add("縮尺係数 2", "scaleFactor2", 9, "");
        Add("子午線収差角 1", "meridianConvergence1", 6, "°");
        Add("子午線収差角 2", "meridianConvergence2", 6, "°");
        var text = string.Join("\n", lines);
        // Min/max of the two endpoints, so the box is valid whatever direction the points lie in.
        var box = new GeoBox(Math.Min(p1.lat, p2.lat), Math.Min(p1.lon, p2.lon),
                             Math.Max(p1.lat, p2.lat), Math.Max(p1.lon, p2.lon));
        // A destination result labels the pins start and end, otherwise point 1 and point 2.
        var dest = r["destination"] is not null;
        string title = $"ugc measure {r["operation"]}（{r["crs"]}）";
        Map.ShowUgc(title, lines.Count > 0 ? lines[0] : "", lines.Select(l => new UgcListItem(l, box)), c =>
        {
            var ov = new MapOverlay { Box = Pad(box) };
            ov.Paths.Add(new MapPath(new[] { p1, p2 }, MapInk.Gray, text, false));
            ov.Pins.Add(new MapPin(p1.lat, p1.lon, MapInk.Blue, (dest ? "起点\n" : "点1\n") + text, false, false, false));
            ov.Pins.Add(new MapPin(p2.lat, p2.lon, MapInk.Red, (dest ? "終点\n" : "点2\n") + text, false, false, false));
            return ov;
        }, false, true, null);
        SelectedTab = 0;
    }

    /// <summary>
    /// 面積・周長・長さ。結果の各図形を入力ファイルの図形と index で対応づけて一覧と地図に出す。
    /// 地図に描くのは先頭の <see cref="MapViewModel.MaxItems"/> 件まで。
    /// </summary>
    private void ShowGeometry(JsonObject o, string cwd, JsonObject args)
    {
        // With no operation the result is read as area; any value other than area or perimeter is
        // read as length.
        var op = o["operation"]?.GetValue<string>() ?? "area";
        var from = Option(args, "--from") is { } f ? ParseCrs(f) : null;
        var listed = new List<UgcListItem>();
        var shapes = new List<(MapShape shape, string text, bool area)>();
        var max = Map.MaxItems;
        var featureCount = 0;
        foreach (var rr in (o["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            // Files whose status is not "ok" are skipped, and so are files the screen itself can't
            // load with the --from CRS.
            if (rr["status"]?.GetValue<string>() != "ok") continue;
            var file = rr["file"]!.GetValue<string>();
            if (LoadFeatures(Abs(cwd, file), from) is not (var set, var crs)) continue;
            var maps = new ConversionMapData(set, crs);
            foreach (var fo in (rr["features"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                // Counts every result feature, including those skipped below, and is compared with
                // the drawn count for the "first N" note.
                featureCount++;
                // 結果の index は 1 始まり
                var index = fo["index"]!.GetValue<int>() - 1;
                if (index < 0 || index >= maps.Records.Count) continue;
                var shape = maps.Records[index].Input;
                var name = fo["name"]?.GetValue<string>() ?? "";
                string line;
                switch (op)
                {
                    case "area":
                        line = $"{name}: 面積 {FormatFixed(fo, "area", 3)} m²（{FormatFixed(fo, "areaHa", 4)} ha）・周長 {FormatFixed(fo, "perimeter", 3)} m";
                        break;
                    case "perimeter":
                        line = $"{name}: 周長 {FormatFixed(fo, "perimeter", 3)} m";
                        break;
                    default:
                        line = $"{name}: 長さ {FormatFixed(fo, "length", 3)} m";
                        break;
                }
                listed.Add(new UgcListItem(line, shape.Box));
                // Every feature is listed, but only the first Map.MaxItems are kept for drawing.
                if (shapes.Count < max) shapes.Add((shape, line, shape.Polygons.Count > 0));
            }
        }
        var sum = o["summary"] as JsonObject;
        string SummaryValue(string key, int digits) => FormatFixed(sum, key, digits);
        // Sums come from the tool's summary object; any missing number appears as —.
        string title = op == "area"
            ? $"合計 {SummaryValue("area", 3)} m²（{SummaryValue("areaHa", 4)} ha）・{sum?["features"]} 図形"
            : op == "perimeter"
              ? $"周長の合計 {SummaryValue("perimeter", 3)} m・{sum?["features"]} 図形"
              : $"長さの合計 {SummaryValue("length", 3)} m・{sum?["features"]} 図形";
        if (featureCount > shapes.Count) title += $"（先頭 {shapes.Count} 件を表示）";
        Map.ShowUgc($"ugc geometry {op}（{o["method"]}）", title, listed, a =>
        {
            var ov = new MapOverlay();
            GeoBox? union = null;
            foreach (var (shape, text, _) in shapes)
            {
                // Every outer ring, hole and line goes through MapThinning.ThinVertices with 1000
                // before it is drawn.
                foreach (var (outer, holes) in shape.Polygons)
                    ov.Areas.Add(new MapArea(GeoConverterJP.Formats.MapThinning.ThinVertices(outer, 1000), holes.Select(h => GeoConverterJP.Formats.MapThinning.ThinVertices(h, 1000)).ToList(), MapInk.Red, text, false));
                foreach (var l in shape.Lines)
                    ov.Paths.Add(new MapPath(GeoConverterJP.Formats.MapThinning.ThinVertices(l, 1000), MapInk.Blue, text, false));
                // The overlay box is the union of the boxes of the drawn shapes; shapes without a
                // box add nothing.
                if (shape.Box is { } b) union = union is { } u ? u.Union(b) : b;
            }
            ov.Box = union;
            return ov;
        }, false, false, null);
        SelectedTab = 0;
    }

    /// <summary>
    /// 新旧 2 ファイルの差（ugc diff）。対応した点は旧の位置から変位の向きに矢印を描き、
    /// 新だけ・旧だけの点はそれぞれの位置に置く。一覧は変位の大きい順の対応点、続いてそれ以外。
    /// </summary>
    private void ShowDiff(JsonObject o, string cwd, JsonObject args)
    {
        if (o["result"] is not JsonObject r) return;
        // Points are matched by this key; "name" is used when the result gives none.
        var key = r["key"]?.GetValue<string>() ?? "name";
        var from = Option(args, "--from") is { } f ? ParseCrs(f) : null;
        // Old file is positional 0, new file is positional 1. A missing file gives an empty point
        // table, and its rows then go undrawn.
        var old = Abs(cwd, Positional(args, 0) ?? "");
        var nw = Abs(cwd, Positional(args, 1) ?? "");
        // 対応づけは key の値でたどるので、並びが入れ替わっても対が崩れない
        var oldPts = LoadFeatures(old, from) is { } oldSet ? PointsByKey(oldSet, key) : new Dictionary<string, (double, double)>();
        var newPts = LoadFeatures(nw, from) is { } newSet ? PointsByKey(newSet, key) : new Dictionary<string, (double, double)>();
        var rows = (r["points"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var limit = Map.MaxItems;
        // The list shows matched points by horizontal shift, largest first, followed by added and
        // removed rows in their given order.
        var listed = rows.Where(p => p["status"]?.GetValue<string>() == "matched")
            .OrderByDescending(p => p["horizontal"]?.GetValue<double>() ?? 0)
            .Concat(rows.Where(p => p["status"]?.GetValue<string>() != "matched"))
            .Select(p =>
        {
            var id = p["key"]!.GetValue<string>();
            (double, double)? pt = oldPts.TryGetValue(id, out var a) ? a
                : newPts.TryGetValue(id, out var b) ? b : null;
            // A box of ±0.0005° around the point, for zooming from the list.
            GeoBox? box = pt is { } pp ? new GeoBox(pp.Item1 - 0.0005, pp.Item2 - 0.0005, pp.Item1 + 0.0005, pp.Item2 + 0.0005) : null;
            var text = p["status"]?.GetValue<string>() switch
            {
                "added" => $"{id}: 新だけ",
                "removed" => $"{id}: 旧だけ",
                _ => $"{id}: ΔX {FormatFixed(p, "dX", 4)} ΔY {FormatFixed(p, "dY", 4)} ΔH {FormatFixed(p, "dH", 4)} 変位 {FormatFixed(p, "horizontal", 4)} m" + (p["exceeded"] is null ? "" : " ⚠")
            };
            return new UgcListItem(text, box);
        }).ToList();
        // "first N shown" is added only when there are more rows than the map draws. The threshold
        // part appears only when the result has a threshold.
        var title = $"対応 {r["matched"]}・新だけ {r["added"]}・旧だけ {r["removed"]}・最大の水平変位 {r["maxHorizontal"]} m" +
            (r["threshold"] is { } th ? $"・{th} m 超え {r["exceeded"]}" : "") + (rows.Count > limit ? $"（先頭 {limit} 点を表示）" : "");
        if (r["warnings"] is JsonArray ws) foreach (var w in ws) title += "\n注意: " + w;
        Map.ShowUgc($"ugc diff（{r["crs"]}・キー {key}）", title, listed, scale =>
        {
            var ov = new MapOverlay { ShowLabels = false };
            GeoBox? union = null;
            int i = 0;
            // The map draws the first limit rows in the tool's order, not in the sorted list
            // order.
            foreach (var p in rows)
            {
                if (i++ >= limit) break;
                var id = p["key"]!.GetValue<string>();
                var status = p["status"]?.GetValue<string>();
                // An added point is pinned green at its new position. Every other row needs an old
                // position, or it is skipped.
                if (status == "added" && newPts.TryGetValue(id, out var newPt))
                {
                    ov.Pins.Add(new MapPin(newPt.Item1, newPt.Item2, MapInk.Green, id + ": 新だけ", false, true, false));
                    union = Inc(union, newPt);
                    continue;
                }
                if (!oldPts.TryGetValue(id, out var oldPt)) continue;
                union = Inc(union, oldPt);
                if (status == "removed") { ov.Pins.Add(new MapPin(oldPt.Item1, oldPt.Item2, MapInk.Gray, id + ": 旧だけ", true, false, false)); continue; }
                var dx = p["dX"]?.GetValue<double>() ?? 0;
                var dy = p["dY"]?.GetValue<double>() ?? 0;
                // Red when the row has an "exceeded" entry, orange otherwise.
                var ink = p["exceeded"] is null ? MapInk.Orange : MapInk.Red;
                var desc = $"{id}\nΔX {dx:F4}  ΔY {dy:F4}  変位 {p["horizontal"]} m";
                // dX is north and dY east in metres, multiplied by the factor the map passes in,
                // so small shifts can be drawn long enough to see.
                var to = Offset(oldPt, dx * scale, dy * scale);
                ov.Pins.Add(new MapPin(oldPt.Item1, oldPt.Item2, ink, desc, false, true, false));
                ov.Paths.Add(new MapPath(new[] { oldPt, to }, ink, desc, false));
                var len = Math.Sqrt(dx * dx + dy * dy) * scale;
                if (len > 0)
                {
                    // Each wing starts at the tip and points ±153° from the arrow's direction,
                    // which is 27° off the backward line. Its length is a quarter of the drawn
                    // arrow. A zero shift draws no head.
                    const double wingAngle = 153.0 * Math.PI / 180.0;
                    var a0 = Math.Atan2(dy, dx);
                    var wing = len * 0.25;
                    foreach (var da in new[] { wingAngle, -wingAngle })
                        ov.Paths.Add(new MapPath(new[] { to, Offset(to, wing * Math.Cos(a0 + da), wing * Math.Sin(a0 + da)) }, ink, desc, false));
                }
            }
            // Padding keeps edge pins off the border; with no drawn point the box stays null.
            ov.Box = union is { } ub ? Pad(ub) : null;
            return ov;
        }, true, false, null);
        SelectedTab = 0;
    }

    /// <summary>
    /// The first point gives a zero-size box, and later points widen it.
    /// </summary>
    private static GeoBox Inc(GeoBox? b, (double, double) p) =>
        b is { } v ? v.Include(p.Item1, p.Item2) : new GeoBox(p.Item1, p.Item2, p.Item1, p.Item2);

    /// <summary>
    /// Adds 15% of each span with a floor of 0.0003°. Example: a 0.01° latitude span gets 0.0015°
    /// on each side, and a single point gets 0.0003°.
    /// </summary>
    private static GeoBox Pad(GeoBox b)
    {
        var p = Math.Max((b.MaxLat - b.MinLat) * 0.15, 0.0003);
        var q = Math.Max((b.MaxLon - b.MinLon) * 0.15, 0.0003);
        return new GeoBox(b.MinLat - p, b.MinLon - q, b.MaxLat + p, b.MaxLon + q);
    }

    /// <summary>緯度・経度に (北, 東) のメートルを足した点（GRS80）。</summary>
    private static (double, double) Offset((double lat, double lon) p, double north, double east)
    {
        var e = Ellipsoid.Grs80;
        double l = p.lat * Math.PI / 180;
        double w = Math.Sqrt(1 - e.E2 * Math.Sin(l) * Math.Sin(l));
        double m = e.A * (1 - e.E2) / (w * w * w);
        double n = e.A / w;
        return (p.lat + north / m * 180.0 / Math.PI, p.lon + east / (n * Math.Cos(l)) * 180.0 / Math.PI);
    }
}

/*
 * Holds the state for converting one input file and drives it from reading to writing. LoadFile
 * reads the bytes and detects the format. It merges any coordinate-system sidecar with the user's
 * additional-info Draft and re-decodes CSV or SIMA text when a sidecar declares an encoding. It
 * then parses the features and settles DeclaredInputRef; for CSV it also picks the coordinate
 * columns (auto-detected, carried over on reload, or taken from columns a previous add-columns
 * export wrote). The UI then edits Draft, the columns and the output settings, and ApplyDraft
 * re-derives everything, reloading when the encoding or DXF axis changes. ConvertFile runs its
 * checks in a fixed order before PerformConversion, and CommitFiles swaps outputs in through
 * temporary files and backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GeoConverterJP.Formats;

/// <summary>1 ファイル分の変換セッション（読み込み・列の自動判定・追加情報・出力）。</summary>
public sealed partial class FileConversionSession
{
    /// <summary>
    /// Coordinate engine; ConvertFile asks it whether its databases are ready and which pos2jgd
    /// version to use, then sets that version on it before the conversion runs.
    /// </summary>
    private readonly ICoordinateTransformer _transformer;
    /// <summary>
    /// Optional per-output-format store of sidecar defaults; when it is null, loading and saving
    /// defaults do nothing because every use goes through the null-conditional operator.
    /// </summary>
    private readonly IOutputSidecarDefaultsStore? _defaultsStore;
    /// <summary>
    /// Encoding taken from the combined sidecar at the last CSV or SIMA load (null for other
    /// formats); ApplyDraft compares it with the new one to decide whether the file must be
    /// re-read.
    /// </summary>
    private Encoding? _appliedEncoding;
    /// <summary>
    /// CRS the input declared inside its own format, as opposed to the sidecar or Draft; when set,
    /// RefreshEffectiveSidecar uses it and ignores sidecar and Draft declarations.
    /// </summary>
    private CoordRef? _formatDeclaredCRS;
    /// <summary>
    /// Becomes true only through the LatitudeColumn or LongitudeColumn setters when a value
    /// actually changes; automatic assignments write _lat and _lon directly so they never set it,
    /// and once it is true ApplyOutputColumns stops reassigning columns.
    /// </summary>
    private bool _userChoseColumns;
    /// <summary>
    /// True for the whole of LoadFile, so ReorientAutoXYColumns, which RefreshEffectiveSidecar
    /// calls in the middle of a load, skips its work unless called with duringLoad.
    /// </summary>
    private bool _isLoadingFile;
    /// <summary>
    /// Blocking message set when a column written for an automatic zone holds rows from zones other
    /// than the declared one; reset at each load and each ApplyOutputColumns pass.
    /// </summary>
    private string? _outputColumnsError;
    /// <summary>
    /// North column that _outputColumnsError applies to; MixedZoneError reports the error only
    /// while the latitude column still equals this value.
    /// </summary>
    private string? _outputColumnsFirst;
    /// <summary>
    /// Latitude, longitude and height columns chosen at a fresh CSV load, kept so they can be
    /// restored when the output-format columns stop matching the declared CRS.
    /// </summary>
    private (string Lat, string Lon, string Height)? _loadedAutoColumns;
    /// <summary>
    /// North and east columns taken from an earlier add-columns export; null while auto-detected or
    /// user-chosen columns are in use.
    /// </summary>
    private (string Lat, string Lon)? _appliedOutputColumns;
    /// <summary>
    /// Distance in kilometres from a zone's central meridian beyond which IsFarFromZone reports a
    /// point as far from its zone.
    /// </summary>
    private const double FarFromZoneKm = 250.0;
    /// <summary>
    /// DXF axis direction actually used at the last read, compared in ApplyDraft so that a changed
    /// axis triggers a reload.
    /// </summary>
    private bool _appliedDxfAxisNorth = true;
    private string _lat = "";
    private string _lon = "";
    /// <summary>
    /// Invariant culture so coordinates, offsets and log times always use a dot decimal separator
    /// whatever the user's locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>書き出しを止める理由を返す（止めないときは null）。</summary>
    public static Func<string?>? ExportLockCheck { get; set; }

    public FileConversionSession(ICoordinateTransformer transformer, IOutputSidecarDefaultsStore? defaultsStore = null)
    {
        _transformer = transformer;
        _defaultsStore = defaultsStore;
    }

    public string           InputFileName { get; private set; } = "";
    public string?          InputFilePath { get; private set; }
    public GeoFileFormat?   InputFormat   { get; private set; }
    public GeoFeatureSet    FeatureSet    { get; private set; } = new();   // 実際に読まれた地物の幾何と属性（表示・変換の入力）
    /// <summary>入力に高さがあるか（CSV では常に true、他の形式では 1 点以上に高さがあるか）。</summary>
    public bool             InputHasHeight { get; private set; } = true;
    public string           DetectedEncoding { get; private set; } = "";

    /// <summary>追加情報の生の保持形（入力するまでは空）。</summary>
    public AdditionalInfoDraft Draft { get; set; } = new();
    /// <summary>出力に補足ファイル .acrs を書くか。</summary>
    public bool WritesSidecar { get; set; } = true;
    /// <summary>定常時地殻変動補正の版の選択（"" ＝既定）。</summary>
    public string Pos2JgdSelection { get; set; } = "";
    /// <summary>出力の観測日（空なら入力の観測日を引き継ぐ）。</summary>
    public string OutputSurveyDate { get; set; } = "";
    /// <summary>出力の標高成果。</summary>
    public string OutputHeightRev { get; set; } = "";
    /// <summary>出力の補足ファイルの備考（note。空なら自動）。</summary>
    public string OutputNote { get; set; } = "";
    /// <summary>メッシュコードの列（列が選ばれているとき、点はこの列のコードの代表点になる）。</summary>
    public string MeshCodeColumn { get; set; } = "";
    /// <summary>メッシュの代表点: true=中心・false=左下。</summary>
    public bool   MeshCodeCenter { get; set; } = true;
    /// <summary>
    /// Replaced with a new list at every load; ApplyOutputColumns adds the mixed-zone error here
    /// once.
    /// </summary>
    public List<string>     InputWarnings   { get; private set; } = [];
    /// <summary>
    /// Replaced by each RunColumnCheck call and emptied for non-CSV input.
    /// </summary>
    public List<string>     ColumnWarnings  { get; private set; } = [];   // 列の自動判定の注意
    public string           HeightColumn    { get; set; } = "";
    public string           NameColumn      { get; set; } = "";
    public string           OutputFileName  { get; set; } = "";
    public List<string>     Warnings        { get; private set; } = [];
    /// <summary>
    /// Cleared by LoadFile except when the same path is reloaded with the Draft kept, so a reload
    /// keeps the earlier log.
    /// </summary>
    public List<string>     LogMessages     { get; set; } = [];
    public string           TotalCcqDisplay { get; private set; } = "";
    /// <summary>
    /// When false, CommitFiles refuses to replace a target that exists at commit time and throws
    /// instead.
    /// </summary>
    public bool             AllowOverwrite  { get; set; } = true;

    // 出力
    public string?          OutputFolderPath  { get; set; }
    public string?          OutputFilePath    { get; private set; }
    public GeoFileFormat    OutputFormat      { get; set; } = GeoFileFormat.Csv;
    public OutputEncodingChoice OutputEncodingChoice { get; set; }
    public CsvWriteMode     CsvWriteMode      { get; set; }
    /// <summary>
    /// Position in OutputRefs of the one CRS to write when RequiresSingleTargetRef is true; an
    /// index out of range makes the target fall back to the first output CRS.
    /// </summary>
    public int              TargetRefIndex    { get; set; }
    public string?          CcqFilePath       { get; private set; }
    public bool             DxfXAxisNorth { get; set; } = true;   // DXF の X 方向・true=北
    public List<Helmert2D.Pair> HelmertPairs { get; set; } = [];
    /// <summary>平面直角の Helmert 変換。未選択は null。</summary>
    public Helmert2D? Helmert { get; set; }
    /// <summary>基盤地図情報の全種別を読むか。false=GCP・ElevPt だけ。</summary>
    public bool       FgdReadAll { get; set; }
    /// <summary>地物の数。</summary>
    public int                         FeatureCount  => FeatureSet.Features.Count;
    /// <summary>入力の頂点の合計。</summary>
    public int                         VertexCount   => FeatureSet.VertexCount;
    /// <summary>CCQ を属性として埋め込む形式か。</summary>
    public bool                        EmbedsCcq
    {
        // CSV embeds the CCQ only in Append mode; the listed formats always embed it; every other
        // format, including CSV in Direct mode, needs the separate CCQ file.
        get { return OutputFormat == GeoFileFormat.Csv ? CsvWriteMode == CsvWriteMode.Append
                : OutputFormat is GeoFileFormat.Kml or GeoFileFormat.Kmz or GeoFileFormat.Geojson or GeoFileFormat.Gpx
                or GeoFileFormat.Gpkg or GeoFileFormat.Gfs or GeoFileFormat.Shapefile or GeoFileFormat.Landxml or GeoFileFormat.Dxf; }
    }
    public bool                        NeedsCcqSidecar => !EmbedsCcq;
    /// <summary>CCQ の補足ファイル名（出力ファイル名の拡張子を _ccq.csv に置き換えたもの）。</summary>
    public string                      CcqFileName
    {
        // For example, an output named "site.kml" gives "site_ccq.csv"; an empty or extension-only
        // name gives "output_ccq.csv".
        get { string stem = Path.GetFileNameWithoutExtension(OutputFileName); return (stem.Length == 0 ? "output" : stem) + "_ccq.csv"; }
    }
    // 出力座標系リスト（1 つの出力ファイルに複数）
    public CoordRef         SelectedRef { get; set; } = new(Datum.Jgd2024B);  // main
    public List<CoordRef>   AdditionalSystems { get; set; } = [];    // additional
    /// <summary>入力座標系。既定は WGS84。</summary>
    public CoordRef         InputRef          { get; set; } = CoordRef.Wgs84;
    public GeoidModel       GeoidModel        { get; set; } = GeoidModel.Geoid2024;  // ジオイド面の版
    /// <summary>入力の補足ファイルが宣言したジオイド面の版。</summary>
    public GeoidModel?      InputGeoidModel   => FeatureSet.Sidecar?.GeoidModel;
    public string           CoordinateDisplayMode { get; set; } = "DD";
    // 入力ファイルのサイドカー
    public string?          InputSidecarPath  { get; private set; }
    public CrsSidecar?      FileSidecar      { get; private set; }   // サイドカーそのもの
    /// <summary>
    /// Set during LoadFileCore from the file's own declaration and then possibly replaced by
    /// RefreshEffectiveSidecar with a sidecar or Draft declaration.
    /// </summary>
    public CoordRef?        DeclaredInputRef  { get; private set; }   // ファイル自身の宣言、無ければ補足ファイル・追加情報の宣言
    /// <summary>追加情報を補足ファイルとして保存した先（SaveDraftAsSidecar の成功時のみ記録）。</summary>
    public string?          SavedParameterSidecarPath { get; private set; }
    public CoordRef?        FormatDeclaredCRS => _formatDeclaredCRS;
    public Pos2JgdChoice?   LastPos2Jgd { get; private set; }
    public string?          SidecarFilePath   { get; private set; }
    public int              MeshCodeOutputDigits { get; set; }
    public string?          MeshCodeCandidate { get; private set; }

    // 変換の状態
    public bool IsConverting { get; private set; }
    /// <summary>
    /// Reset to false at the start of each conversion.
    /// </summary>
    public bool CancelRequested { get; set; }
    /// <summary>
    /// ConvertFile reports success exactly when this is null once PerformConversion has returned.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public bool ErrorOpensAdditionalInfo { get; set; }
    public bool ErrorOpensBook { get; set; }
    public bool ConversionCompleted { get; set; }
    public ConversionResultSet? LastResultSet { get; private set; }
    public Action<double>? Progress { get; set; }

    /// <summary>
    /// Set after a fresh CSV load only when both coordinate columns were found; cleared when
    /// output-format columns take over, and replaced when ReorientAutoXYColumns swaps the pair.
    /// </summary>
    public AutoColumnsInfo? AutoColumns { get; private set; }

    /// <summary>
    /// Assigning the current value again does not count as a user choice; only a real change sets
    /// _userChoseColumns.
    /// </summary>
    public string LatitudeColumn
    {
        get => _lat;
        set
        {
            if (value != _lat) _userChoseColumns = true;
            _lat = value;
        }
    }

    public string LongitudeColumn
    {
        get => _lon;
        set
        {
            if (value != _lon) _userChoseColumns = true;
            _lon = value;
        }
    }

    /// <summary>
    /// Only these two JGD2024 variants apply the steady-state crustal deformation correction that
    /// needs a pos2jgd version.
    /// </summary>
    public static bool UsesPos2Jgd(Datum d) => d == Datum.Jgd2024D || d == Datum.Jgd2024BD;

    /// <summary>
    /// Returns null when neither the input datum nor any CRS actually written uses pos2jgd. The
    /// input's recorded version is passed only when the input itself uses it, and the survey date
    /// prefers OutputSurveyDate over the sidecar's date. ConvertFile turns an ArgumentException
    /// from the engine into an error.
    /// </summary>
    public Pos2JgdChoice? ResolvePos2JgdForConversion()
    {
        CoordRef input = EffectiveInputRef;
        if (!UsesPos2Jgd(input.Datum) && !WrittenOutputRefs().Any(r => UsesPos2Jgd(r.Datum)))
            return null;
        CrsSidecar.Epoch? epoch = CombinedSidecar()?.EpochInfo;
        string? inputPos2Jgd = UsesPos2Jgd(input.Datum) ? epoch?.Pos2Jgd : null;
        string? surveyDate = OutputSurveyDate.Length > 0 ? OutputSurveyDate : epoch?.SurveyDate;
        return _transformer.ResolvePos2Jgd(Pos2JgdSelection, inputPos2Jgd, surveyDate);
    }

    /// <summary>
    /// CRSs the file will really contain: WGS84 alone for formats fixed to WGS84, only the target
    /// when the format holds one CRS and the index is in range, otherwise all of them.
    /// </summary>
    private IEnumerable<CoordRef> WrittenOutputRefs()
    {
        List<CoordRef> refs = OutputRefs;
        if (GeoFileFormatInfo.IsWgs84Fixed(OutputFormat)) return [CoordRef.Wgs84];
        if (RequiresSingleTargetRef && TargetRefIndex < refs.Count) return [refs[TargetRefIndex]];
        return refs;
    }

    /// <summary>
    /// Fields missing from the stored defaults become empty strings, but WritesSidecar keeps its
    /// current value unless the store records one.
    /// </summary>
    public void LoadOutputSidecarDefaults()
    {
        OutputSidecarDefaults? defaults = _defaultsStore?.Load(OutputFormat);
        OutputSurveyDate = defaults?.SurveyDate ?? "";
        OutputHeightRev = defaults?.HeightRev ?? "";
        OutputNote = defaults?.Note ?? "";
        if (defaults?.WritesSidecar is bool writes)
            WritesSidecar = writes;
    }

    /// <summary>
    /// Called by MakeOutputSidecar, so every written sidecar also refreshes the defaults for that
    /// output format.
    /// </summary>
    public void SaveOutputSidecarDefaults()
    {
        _defaultsStore?.Save(OutputFormat, new OutputSidecarDefaults(OutputSurveyDate, OutputHeightRev, OutputNote, WritesSidecar));
    }

    /// <summary>
    /// Chooses the target CRS with the same rules as MakeOutputSidecar, but without a zone number
    /// or notes; the height datum depends on whether the input has heights, not on the converted
    /// vertices.
    /// </summary>
    public List<SidecarStatusRow> OutputSidecarPreview
    {
        get
        {
            List<CoordRef> refs = OutputRefs;
            CoordRef target = GeoFileFormatInfo.IsWgs84Fixed(OutputFormat) ? CoordRef.Wgs84
                : RequiresSingleTargetRef && TargetRefIndex < refs.Count ? refs[TargetRefIndex]
                : refs.Count > 0 ? refs[0] : CoordRef.Wgs84;
            CrsSidecar sc = CrsSidecar.ForOutput(OutputFileName, OutputFormat, target, null,
                InputHasHeight ? GeoFileFormatInfo.HeightDatum(OutputFormat) : null,
                CrsSidecar.Wgs84HeightGeoid(EffectiveInputRef, InputGeoidModel, GeoidModel),
                GeoFileFormatInfo.AllowsEncodingChoice(OutputFormat) ? OutputEncodingChoiceExtensions.Resolve(OutputEncodingChoice, DetectedEncoding, OutputFormat).Item2 : null,
                null, DxfXAxisNorth);
            var rows = new List<SidecarStatusRow>();
            if (sc.Crs is { } crs)
            {
                // Shows datum and system, then the zone number and EPSG code only when the sidecar
                // carries them.
                string crsText = crs.Datum + " / " + crs.System
                    + (crs.Zone is int zone ? $" / {zone}系" : "")
                    + (crs.Epsg is int epsg ? $"（EPSG:{epsg}）" : "");
                rows.Add(new SidecarStatusRow("座標参照系", crsText, "出力座標系", false));
            }
            if (sc.AxisInfo is { } axis)
                rows.Add(new SidecarStatusRow("軸の順序・単位", axis.Order + " / " + axis.Unit, OutputFormat == GeoFileFormat.Dxf ? "設定の X 方向" : "書き出した並び", false));
            if (sc.HeightInfo is { } height)
            {
                rows.Add(new SidecarStatusRow("高さの基準", height.Datum + (height.Geoid != null ? "（ジオイド " + height.Geoid + "）" : ""),
                    InputHasHeight ? $"形式の規則（{GeoFileFormatInfo.DisplayName(OutputFormat)} は {HeightDatumExtensions.DisplayName(GeoFileFormatInfo.HeightDatum(OutputFormat))}）" : "入力に高さが無い", false));
            }
            if (sc.EpochInfo is { } epoch)
            {
                // The output's survey date override wins; otherwise the input sidecar's date, and
                // an empty date leaves that part out.
                string surveyDate = OutputSurveyDate.Length != 0 ? OutputSurveyDate : FeatureSet.Sidecar?.EpochInfo?.SurveyDate ?? "";
                rows.Add(new SidecarStatusRow("元期（成果の世代）",
                    "測地成果 " + epoch.GeodeticResults + (surveyDate.Length == 0 ? "" : "・観測日 " + surveyDate) + (OutputHeightRev.Length == 0 ? "" : "・標高成果 " + OutputHeightRev),
                    "出力座標系の測地系から", false));
            }
            if (sc.Encoding is string encoding)
                rows.Add(new SidecarStatusRow("文字コード", encoding, "出力文字コード", false));
            // An empty OutputNote shows the automatic placeholder and marks its source as
            // automatic.
            rows.Add(new SidecarStatusRow("備考（note）", OutputNote.Length == 0 ? "LanraRo で書き出し・入力座標系ほか（自動）" : OutputNote, OutputNote.Length == 0 ? "自動" : "入力", false));
            return rows;
        }
    }

    /// <summary>
    /// Checks only CSV; for other formats it just clears the warnings and the mesh-code candidate.
    /// A detected mesh-code column is suggested only while no mesh-code column is chosen.
    /// </summary>
    public void RunColumnCheck()
    {
        if (InputFormat != GeoFileFormat.Csv)
        {
            ColumnWarnings = [];
            MeshCodeCandidate = null;
            return;
        }
        CsvColumnCheck.Result check = CsvColumnCheck.Check(FeatureSet.Headers, FeatureSet.Points, LatitudeColumn, LongitudeColumn, EffectiveInputRef);
        ColumnWarnings = check.Warnings;
        MeshCodeCandidate = check.MeshColumn;
        foreach (string warning in check.Warnings)
            AddLog("⚠\uFE0F " + warning);
        if (check.MeshColumn is string meshColumn && MeshCodeColumn.Length == 0)
            AddLog("列「" + meshColumn + "」はメッシュコード（JIS X 0410）に見えます。「メッシュコード列を座標にする」で緯度経度に直せます（第4巻 8 章）");
    }

    /// <summary>
    /// Goes through the public setters, so the swap counts as a user choice whenever the two
    /// columns differ; then it re-checks the columns under the new roles.
    /// </summary>
    public void SwapLatLonColumns()
    {
        string lon = LongitudeColumn;
        string lat = LatitudeColumn;
        LatitudeColumn = lon;
        LongitudeColumn = lat;
        AddLog("緯度列と経度列を入れ替えました: 緯度=" + LatitudeColumn + ", 経度=" + LongitudeColumn);
        RunColumnCheck();
    }

    /// <summary>
    /// The DXF X direction is applied while parsing through FormatSettings, so a change takes
    /// effect only by reloading the same file with the Draft kept.
    /// </summary>
    public void DxfXAxisChanged()
    {
        if (InputFormat == GeoFileFormat.Dxf && InputFilePath is string path)
            LoadFile(path, true);
    }

    /// <summary>
    /// A local (arbitrary) CRS in the sidecar always needs alignment; DXF and map XML need it only
    /// when no CRS is declared for them.
    /// </summary>
    public bool NeedsAlignment
    {
        get
        {
            if (FeatureSet.Sidecar?.IsLocalCRS ?? false) return true;
            if (InputFormat == GeoFileFormat.Dxf || InputFormat == GeoFileFormat.ChizuXml)
                return !DeclaredInputRef.HasValue;
            return false;
        }
    }

    /// <summary>
    /// Any two JGD2024-family datums count as equal as long as the zone matches, so a file saying
    /// JGD2024 and a sidecar naming a variant raise no mismatch warning.
    /// </summary>
    private static bool SameCrsIgnoringVariant(CoordRef a, CoordRef b)
    {
        return (a.Datum == b.Datum || DatumExtensions.IsJgd2024Family(a.Datum) && DatumExtensions.IsJgd2024Family(b.Datum)) && a.Zone == b.Zone;
    }

    /// <summary>
    /// Builds a new list on every access; edits to it do not change SelectedRef or
    /// AdditionalSystems.
    /// </summary>
    public List<CoordRef> OutputRefs => [SelectedRef, .. AdditionalSystems];

    /// <summary>
    /// A declaration always wins; formats fixed to WGS84 fall back to WGS84 instead of the user's
    /// InputRef, which other formats use.
    /// </summary>
    public CoordRef EffectiveInputRef
    {
        get
        {
            if (InputFormat is GeoFileFormat format && GeoFileFormatInfo.IsWgs84Fixed(format))
                return DeclaredInputRef ?? CoordRef.Wgs84;
            return DeclaredInputRef ?? InputRef;
        }
    }

    /// <summary>
    /// Keeps each CRS's position in OutputRefs so the result can serve directly as TargetRefIndex
    /// values.
    /// </summary>
    public List<(int Index, CoordRef Ref)> ProjectedOutputRefs
    {
        get { return OutputRefs.Select((r, i) => (i, r)).Where(x => x.r.Zone.IsProjected).ToList(); }
    }

    /// <summary>
    /// Formats that can carry only one CRS per file, plus CSV in Direct mode, which rewrites the
    /// existing coordinate columns in place.
    /// </summary>
    public bool RequiresSingleTargetRef
    {
        get
        {
            return OutputFormat is GeoFileFormat.Sima or GeoFileFormat.Gpkg or GeoFileFormat.Gfs or GeoFileFormat.Shapefile
                    or GeoFileFormat.Landxml or GeoFileFormat.Dxf or GeoFileFormat.Worldfile or GeoFileFormat.Las
                || OutputFormat == GeoFileFormat.Csv && CsvWriteMode == CsvWriteMode.Direct;
        }
    }

    /// <summary>
    /// SIMA can target only projected (plane rectangular) systems; the other formats may target any
    /// output CRS.
    /// </summary>
    public List<(int Index, CoordRef Ref)> TargetRefCandidates
    {
        get
        {
            if (OutputFormat != GeoFileFormat.Sima)
                return OutputRefs.Select((r, i) => (i, r)).ToList();
            return ProjectedOutputRefs;
        }
    }

    /// <summary>
    /// CSV with headers is previewed as raw fields, so the preview matches the file column for
    /// column.
    /// </summary>
    private bool PreviewUsesSourceFields => InputFormat == GeoFileFormat.Csv && FeatureSet.Headers.Count > 0;

    public List<string> PreviewHeaders
    {
        get
        {
            if (PreviewUsesSourceFields) return FeatureSet.Headers;
            bool projected = EffectiveInputRef.Zone.IsProjected;
            List<string> headers = ["点名", projected ? "X" : "緯度", projected ? "Y" : "経度", "高さ", "レイヤ"];
            headers.AddRange(FeatureSet.Headers);
            return headers;
        }
    }

    /// <summary>
    /// Non-CSV previews show at most 50 features, each with its first vertex's coordinates, to 3
    /// decimals for projected systems and 9 for geographic ones; CSV returns every raw row.
    /// </summary>
    public List<List<string>> PreviewRows
    {
        get
        {
            if (PreviewUsesSourceFields)
                return FeatureSet.Features.Select(f => f.SourceFields).ToList();
            bool projected = EffectiveInputRef.Zone.IsProjected;
            string fmt = projected ? "F3" : "F9";
            List<string> attrKeys = FeatureSet.Headers;
            return FeatureSet.Features.Take(50).Select(f =>
            {
                GeoPointRecord? first = f.Geometry.AllVertices.FirstOrDefault();
                (double, double)? pair = first?.InputPair(EffectiveInputRef);
                // Points show just their name; lines and polygons add their kind and vertex count,
                // for example a name followed by a kind and "12" vertices.
                List<string> row = [f.Geometry.IsPoint ? f.Name : $"{f.Name}（{f.Geometry.KindName} {f.VertexCount}頂点）"];
                row.Add(pair is { } p1 ? p1.Item1.ToString(fmt, Inv) : "");
                row.Add(pair is { } p2 ? p2.Item2.ToString(fmt, Inv) : "");
                row.Add(first?.Height is double h ? h.ToString("F3", Inv) : "");
                row.Add(f.Layer ?? "");
                row.AddRange(attrKeys.Select(k => f.Attributes.TryGetValue(k, out var v) ? v : ""));
                return row;
            }).ToList();
        }
    }

    // Read
    public void LoadFile(string path, bool keepDraft = false)
    {
        if (!keepDraft || path != InputFilePath)
            LogMessages = [];
        _isLoadingFile = true;
        try
        {
            LoadFileCore(path, keepDraft);
        }
        finally
        {
            _isLoadingFile = false;
        }
    }

    private void LoadFileCore(string path, bool keepDraft)
    {
        // Clears every result of an earlier conversion first so no stale output path survives a
        // new load.
        AddLog("ファイル読み込み開始: " + Path.GetFileName(path));
        ConversionCompleted = false;
        LastResultSet = null;
        OutputFilePath = null;
        SidecarFilePath = null;
        CcqFilePath = null;
        // A reload needs both keepDraft and the same path; the previous column and output choices
        // are captured before anything below overwrites them.
        bool isReload = keepDraft && path == InputFilePath;
        var previous = (Lat: LatitudeColumn, Lon: LongitudeColumn, Height: HeightColumn, Name: NameColumn, Mesh: MeshCodeColumn, Format: OutputFormat, FileName: OutputFileName);
        // Rejects by extension first without reading the file; the second Detect call also looks
        // at the content.
        if (GeoFileFormatInfo.Detect(path) == null)
        {
            string ext = Path.GetExtension(path).TrimStart('.');
            ErrorMessage = new GeoFileException(GeoFileErrorKind.UnsupportedFormat, ext).Message;
            ErrorOpensBook = true;
            AddLog("❌ 未対応の拡張子: ." + ext);
            return;
        }
        try
        {
            FileAccessGuard.Read(path);
            byte[] body = File.ReadAllBytes(path);
            if (GeoFileFormatInfo.Detect(path, body) is not GeoFileFormat gff)
            {
                ErrorMessage = new GeoFileException(GeoFileErrorKind.UnsupportedFormat, Path.GetExtension(path).TrimStart('.')).Message;
                ErrorOpensBook = true;
                AddLog("❌ 形式を判定できません: " + Path.GetFileName(path));
                return;
            }
            // Clears the previous sidecar before searching so one from an earlier file cannot
            // carry over when none is found now.
            InputSidecarPath = null;
            FileSidecar = null;
            // Only a fresh load discards the Draft and the record of where it was saved; a reload
            // keeps what the user typed.
            if (!keepDraft)
            {
                Draft = new();
                SavedParameterSidecarPath = null;
            }
            // A sidecar that fails to parse is logged and otherwise ignored; the file is still
            // read without it.
            try
            {
                if (CrsSidecarIO.Load(path) is { } found)
                {
                    FileSidecar = found.Item1;
                    InputSidecarPath = found.Item2;
                    if (Path.GetFileName(found.Item2).EndsWith(CrsSidecarIO.LegacySuffix, StringComparison.Ordinal))
                        AddLog("⚠\uFE0F 旧拡張子の補足ファイル " + Path.GetFileName(found.Item2) + " を読みました。拡張子は .acrs に変わりました（名前を変えてください）");
                    foreach (string mixedKey in CrsSidecarIO.LastMixedKeyWarnings)
                        AddLog("⚠\uFE0F 補足ファイルの項目名が英語・日本語で重複: " + mixedKey);
                }
            }
            catch (GeoFileException ex)
            {
                AddLog("⚠\uFE0F 補足ファイル .acrs を読めませんでした: " + ex.Message);
            }
            // Draft merged with the file's sidecar; this decides the encoding and the DXF axis
            // used for this read.
            CrsSidecar? combined = CombinedSidecar();
            string? forcedEncodingName = null;
            // Declared encodings apply only to CSV and SIMA; for other formats _appliedEncoding is
            // null.
            bool encodingApplies = gff == GeoFileFormat.Csv || gff == GeoFileFormat.Sima;
            _appliedEncoding = encodingApplies ? combined?.StringEncoding : null;
            if (encodingApplies && combined?.StringEncoding is Encoding declaredEncoding)
            {
                string? decoded = null;
                try
                {
                    // When the declared encoding rejects the bytes with a decoder exception,
                    // decoded stays null and the reader's own detection is used instead.
                    decoded = declaredEncoding.GetString(body);
                }
                catch (DecoderFallbackException)
                {
                }
                if (decoded != null)
                {
                    // A leading BOM is dropped and the text is re-encoded as UTF-8 without a BOM,
                    // so the parser always sees UTF-8; forcedEncodingName later replaces the
                    // reader's detected name with the declared one.
                    if (decoded.StartsWith('\uFEFF')) decoded = decoded.Substring(1);
                    body = TextEncodings.Utf8NoBom.GetBytes(decoded);
                    forcedEncodingName = combined.EncodingIsShiftJis ? "Shift-JIS" : "UTF-8";
                }
                else
                {
                    AddLog("⚠\uFE0F 指定の文字コード（" + combined.Encoding + "）で読めないため、自動判定にします");
                }
            }
            // For DXF a sidecar axis overrides the user setting; the value goes into static
            // FormatSettings for the parser and is remembered for ApplyDraft's comparison.
            bool? sidecarAxisNorth = gff == GeoFileFormat.Dxf ? combined?.AxisNorthFirst : null;
            FormatSettings.DxfXAxisNorth = sidecarAxisNorth ?? DxfXAxisNorth;
            _appliedDxfAxisNorth = FormatSettings.DxfXAxisNorth;
            // An empty list means read every feature type; otherwise only GCP and ElevPt.
            FormatSettings.FgdSelectedTypes = FgdReadAll ? new List<string>() : new List<string> { "GCP", "ElevPt" };
            GeoFeatureSet readSet = GeoFileIO.Read(body, gff);
            if (forcedEncodingName != null) readSet.EncodingName = forcedEncodingName;
            // Taken before the merge below, so the mismatch check compares the original sidecar
            // file's declaration with the format's own declaration.
            CoordRef? sidecarRef = FileSidecar?.ResolvedCoordRef;
            // Information the format itself carries is merged with the sidecar file, and the
            // merged result becomes FileSidecar.
            if (readSet.Sidecar is CrsSidecar formatSidecar)
                FileSidecar = formatSidecar.Merging(FileSidecar);
            _formatDeclaredCRS = readSet.SourceCRS;
            InputWarnings = [];
            _outputColumnsError = null;
            // A fresh load forgets earlier column decisions; a reload keeps them so the user's
            // choices survive.
            if (!isReload)
            {
                _loadedAutoColumns = null;
                _appliedOutputColumns = null;
                _userChoseColumns = false;
            }
            // Warns only when both sides declare a CRS, they differ beyond a JGD2024 variant, and
            // a real sidecar file exists; the file's own declaration is the one used.
            if (readSet.SourceCRS is CoordRef inFile && sidecarRef is CoordRef inSidecar && !SameCrsIgnoringVariant(inFile, inSidecar) && InputSidecarPath is string sidecarPath)
            {
                string mismatch = $"ファイルの中の座標系の宣言（{inFile.DisplayName()}）と補足ファイル {Path.GetFileName(sidecarPath)}（{inSidecar.DisplayName()}）が違います。ファイルの中の宣言で読みます";
                InputWarnings.Add(mismatch);
                AddLog("⚠\uFE0F " + mismatch);
            }
            DeclaredInputRef = readSet.SourceCRS;
            // Draft was reset above on a fresh load, so a found sidecar prefills it.
            if (!keepDraft && Draft.IsEmpty && FileSidecar is CrsSidecar fileSidecar)
                Draft = AdditionalInfoDraft.FromSidecar(fileSidecar);
            InputFormat = gff;
            // CSV always counts as having height because its height column is chosen later; other
            // formats need at least one vertex with a height.
            InputHasHeight = gff == GeoFileFormat.Csv || readSet.Features.Any(f => f.Geometry.AllVertices.Any(p => p.Height.HasValue));
            FeatureSet = readSet;
            // Runs after FeatureSet is replaced because it writes the effective sidecar into the
            // new set and may replace DeclaredInputRef.
            RefreshEffectiveSidecar();
            // A fresh load drops any chosen Helmert transform and takes the control-point pairs
            // from the new sidecar.
            if (!keepDraft)
            {
                Helmert = null;
                HelmertPairs = Helmert2D.PairsFrom(FeatureSet.Sidecar);
            }
            DetectedEncoding = readSet.EncodingName;
            InputFilePath = path;
            InputFileName = Path.GetFileName(path);
            AddLog("入力形式: " + GeoFileFormatInfo.DisplayName(gff));
            if (readSet.EncodingName.Length > 0)
                AddLog("文字コード検出: " + readSet.EncodingName);
            if (GeoFileFormatInfo.IsWgs84Fixed(gff))
            {
                if (DeclaredInputRef is CoordRef wgsDeclared)
                    AddLog("この形式は WGS84 経緯度固定ですが、補足ファイル・追加情報の宣言により入力座標系を " + wgsDeclared.DisplayName() + " として扱います");
                else
                    AddLog("この形式は WGS84 経緯度固定のため、入力座標系を WGS84 として扱います");
            }
            else if (readSet.SourceCRS is CoordRef fileDeclared)
            {
                AddLog($"ファイルの宣言: {fileDeclared.DisplayName()}（{(readSet.SourceCRSOrigin.Length == 0 ? "形式内" : readSet.SourceCRSOrigin)}より）。入力座標系の初期値にします");
            }
            if (gff == GeoFileFormat.Gfs)
            {
                if (readSet.Sidecar is CrsSidecar gfsSidecar)
                {
                    string text = $"GeoFeatureSet のものさし: 高さ {gfsSidecar.HeightInfo?.Datum ?? "-"}（ジオイド {gfsSidecar.HeightInfo?.Geoid ?? "-"}）・元期 {gfsSidecar.EpochInfo?.GeodeticResults ?? "-"}";
                    if (!string.IsNullOrEmpty(gfsSidecar.EpochInfo?.SurveyDate))
                        text = text + "・観測日 " + gfsSidecar.EpochInfo.SurveyDate;
                    AddLog(text);
                }
                if (!string.IsNullOrEmpty(GfsFormat.LastReadNote))
                    AddLog("⚠\uFE0F GeoFeatureSet: " + GfsFormat.LastReadNote);
            }
            // Each reader leaves its last note in a static field; notes are logged only for the
            // format just read.
            if (gff == GeoFileFormat.Fgd && !string.IsNullOrEmpty(FgdFormat.LastReadNote)) AddLog("⚠\uFE0F 基盤地図情報: " + FgdFormat.LastReadNote);
            if (gff == GeoFileFormat.Citygml && !string.IsNullOrEmpty(CityGmlFormat.LastReadNote)) AddLog("⚠\uFE0F PLATEAU: " + CityGmlFormat.LastReadNote);
            if (gff == GeoFileFormat.Dm) AddLog("⚠\uFE0F DM: " + DmFormat.LastReadNote);
            if (gff == GeoFileFormat.ChizuXml && !string.IsNullOrEmpty(ChizuXmlFormat.LastReadNote)) AddLog("⚠\uFE0F 地図XML: " + ChizuXmlFormat.LastReadNote);
            if (gff == GeoFileFormat.Dxf && !string.IsNullOrEmpty(DxfFormat.LastReadNote)) AddLog("⚠\uFE0F DXF: " + DxfFormat.LastReadNote);
            if (gff == GeoFileFormat.Shapefile && !string.IsNullOrEmpty(ShapefileFormat.LastReadNote)) AddLog("⚠\uFE0F Shapefile: " + ShapefileFormat.LastReadNote);
            if (gff == GeoFileFormat.Landxml && !string.IsNullOrEmpty(LandXmlFormat.LastReadNote)) AddLog("⚠\uFE0F LandXML: " + LandXmlFormat.LastReadNote);
            if (gff == GeoFileFormat.Worldfile) AddLog("⚠\uFE0F " + WorldFileFormat.LastReadNote);
            if (gff == GeoFileFormat.Geotiff && !string.IsNullOrEmpty(GeoTiffFormat.LastReadNote)) AddLog("⚠\uFE0F GeoTIFF: " + GeoTiffFormat.LastReadNote);
            if (gff == GeoFileFormat.Las && !string.IsNullOrEmpty(LasFormat.LastReadNote)) AddLog("⚠\uFE0F LAS: " + LasFormat.LastReadNote);
            if (gff == GeoFileFormat.Worldfile || gff == GeoFileFormat.Geotiff) AddLog("画像の 4 隅・原点・画素ベクトルを点として読みました。出力形式を「ワールドファイル」にすると変換後のワールドファイルを書き出します（画像は触りません）");
            foreach (string item in FormatSettings.TakeReadNotes(gff))
                AddLog(item);
            if (InputSidecarPath is string readSidecarPath) AddLog("補足ファイルを読み込み: " + Path.GetFileName(readSidecarPath));
            // Sidecar details are logged only when a sidecar file was found or the Draft holds
            // something.
            if (InputSidecarPath != null || !Draft.IsEmpty)
            {
                if (readSet.Sidecar is CrsSidecar sc)
                {
                    if (!readSet.SourceCRS.HasValue && DeclaredInputRef is CoordRef declaredRef && !GeoFileFormatInfo.IsWgs84Fixed(gff))
                        AddLog(readSet.SourceCRSOrigin + "の宣言: " + declaredRef.DisplayName() + "。入力座標系にします");
                    if (sc.IsLocalCRS) AddLog("⚠\uFE0F 補足ファイルの座標系が任意座標（local）です。公共座標に合わせるには 2 点以上の対応点が必要です（第4巻 10 章・11 章）");
                    string? order = sc.AxisInfo?.Order;
                    if (order != null)
                    {
                        // How the sidecar's axis order is treated depends on the format: ignored
                        // when the format fixes it, applied with a warning when it differs from
                        // the format's default, or always used.
                        switch (GeoFileFormatInfo.AxisPolicy(gff))
                        {
                            case AxisPolicy.Ignored:
                                AddLog($"⚠\uFE0F {GeoFileFormatInfo.DisplayName(gff)} は座標の並びが形式で決まっているため、補足ファイルの軸（{order}）は使いません");
                                break;
                            case AxisPolicy.Overridable:
                                if (sc.AxisOrderDiffers(GeoFileFormatInfo.NativeAxisNorthFirst(gff)))
                                    AddLog($"⚠\uFE0F 補足ファイルの軸 {order} が {GeoFileFormatInfo.DisplayName(gff)} の既定 {GeoFileFormatInfo.NativeAxisLabel(gff)} と違います。補足ファイルを優先して並びを入れ替えます");
                                break;
                            case AxisPolicy.Required:
                                if (gff == GeoFileFormat.Dxf)
                                    AddLog("DXF の X 方向: 補足ファイルの軸 " + order + " を使います（設定より優先）");
                                else if (gff != GeoFileFormat.Csv)
                                    AddLog("軸の順序 " + order + " で読みます");
                                break;
                        }
                    }
                    // A sidecar that names only a datum leaves the input CRS to the user's
                    // selection, unless the format already declares one.
                    if (!readSet.SourceCRS.HasValue && sc.DatumOnly is Datum datumOnly && !sc.CoordRef.HasValue && !sc.IsLocalCRS)
                        AddLog("補足ファイル: 測地系 " + DatumExtensions.DisplayName(datumOnly) + "（座標系・系番号の記載なし。入力座標系は変換画面の選択に従います）");
                    if (sc.HeightDatum is HeightDatum heightDatum)
                        AddLog("補足ファイル: 高さの基準 " + HeightDatumExtensions.DisplayName(heightDatum) + ((sc.HeightOffsetToTP != 0.0) ? "（特殊基準面。T.P. への補正 " + FormatSigned4(sc.HeightOffsetToTP) + " m）" : ""));
                    if (!string.IsNullOrEmpty(sc.Note)) AddLog("補足ファイル note: " + sc.Note);
                }
            }
            if (readSet.HasNonPointFeatures) AddLog("読み込んだ地物: " + readSet.GeometrySummary + "（頂点 " + readSet.VertexCount + "）");
            if (readSet.SkippedCount > 0)
                AddLog($"⚠\uFE0F 読めなかった要素 {readSet.SkippedCount}件をスキップしました（未対応の幾何・座標の無い要素）");
            if (gff == GeoFileFormat.Csv)
            {
                // Returns latitude, longitude and height column names plus a flag that is true
                // when they were found by X/Y names; XIsNorth decides whether X is taken as north.
                var autoColumns = CsvParser.AutoDetectColumns(readSet.Headers, XIsNorth);
                _lat = PreviousOrAuto(previous.Lat, autoColumns.Item1, isReload, readSet);
                _lon = PreviousOrAuto(previous.Lon, autoColumns.Item2, isReload, readSet);
                // On reload the height column is kept when it was empty or still exists; otherwise
                // the auto-detected one is used.
                HeightColumn = (isReload && (previous.Height.Length == 0 || readSet.Headers.Contains(previous.Height))) ? previous.Height : autoColumns.Item3;
                NameColumn = PreviousOrAuto(previous.Name, CsvFormat.AutoDetectNameColumn(readSet.Headers), isReload, readSet);
                // A mesh-code column survives only a reload that still has it; a fresh load always
                // clears it.
                MeshCodeColumn = (isReload && readSet.Headers.Contains(previous.Mesh)) ? previous.Mesh : "";
                AddLog(isReload ? "列の指定を引き継ぎ: 緯度=" + LatitudeColumn + ", 経度=" + LongitudeColumn + ", 高さ=" + HeightColumn + ", 点名=" + NameColumn : $"列自動検出: 緯度={LatitudeColumn}, 経度={LongitudeColumn}, 高さ={HeightColumn}, 点名={NameColumn}");
                if (!isReload)
                {
                    // Fresh load: apply the sidecar axis order first, then record AutoColumns,
                    // whose X/Y flag is kept only when the sidecar has no axis info, since axis
                    // info already fixed the roles.
                    ApplyAxisOrderToColumns();
                    AutoColumns = ((LatitudeColumn.Length == 0 || LongitudeColumn.Length == 0) ? null : new AutoColumnsInfo(LatitudeColumn, LongitudeColumn, autoColumns.Item4 && FeatureSet.Sidecar?.AxisInfo == null, XIsNorth));
                    // Remembered before ApplyOutputColumns may override them, so the auto choice
                    // can be restored later.
                    _loadedAutoColumns = (LatitudeColumn, LongitudeColumn, HeightColumn);
                    ApplyOutputColumns();
                    if (AutoColumnNote is string note) AddLog(note);
                }
                else
                {
                    // Reload: reorientation is explicitly allowed during load; the axis order is
                    // applied only when neither output-format columns nor the user's choice set
                    // the columns.
                    ReorientAutoXYColumns(duringLoad: true);
                    ApplyOutputColumns();
                    if (!_appliedOutputColumns.HasValue && !_userChoseColumns) ApplyAxisOrderToColumns();
                }
                RunColumnCheck();
                AddLog("✅ 読み込み完了: " + readSet.Headers.Count + "列, " + readSet.Points.Count + "行");
            }
            else
            {
                // Written to the backing fields, so clearing columns for non-CSV input never
                // counts as a user choice.
                _lat = "";
                _lon = "";
                HeightColumn = "";
                NameColumn = "";
                MeshCodeColumn = "";
                AddLog("✅ 読み込み完了: " + readSet.Info);
                if (gff == GeoFileFormat.Sima && readSet.Features.Any(f => f.Geometry.Kind == GeometryKind.Polygon)) AddLog("SIMA の区画は 3 点以上を面、2 点を線として読みます（SIMA には線と面の区別が無いため、線として書かれた区画も 3 点以上なら面になります）");
            }
            // A reload keeps the output format and name; a fresh load writes the same format when
            // it can, else CSV, loads that format's defaults and names the output after the input
            // plus "_out".
            if (isReload) { OutputFormat = previous.Format; OutputFileName = previous.FileName; }
            else
            {
                OutputFormat = GeoFileFormatInfo.SupportsOutput(gff) ? gff : GeoFileFormat.Csv;
                LoadOutputSidecarDefaults();
                UpdateOutputFileName(path);
            }
        }
        catch (Exception ex) when (ex is GeoFileException or IOException or UnauthorizedAccessException)
        {
            ErrorMessage = ex.Message;
            AddLog("❌ 読み込みエラー: " + ErrorMessage);
        }
    }

    /// <summary>
    /// For example 0.5 gives "+0.5000", zero gives "+0.0000", and -1.23456 gives "-1.2346".
    /// </summary>
    private static string FormatSigned4(double v)
    {
        return (v >= 0.0 ? "+" : "") + v.ToString("F4", Inv);
    }

    /// <summary>
    /// Null when neither source exists, one source as is, or the Draft merged with the file's
    /// sidecar when both exist.
    /// </summary>
    private CrsSidecar? CombinedSidecar()
    {
        CrsSidecar? draftSidecar = Draft.IsEmpty ? null : Draft.MakeSidecar();
        if (FileSidecar == null) return draftSidecar;
        if (draftSidecar == null) return FileSidecar;
        return draftSidecar.Merging(FileSidecar);
    }

    /// <summary>
    /// Also called by ApplyDraft. A CRS declared inside the format wins and returns early, leaving
    /// SourceCRS and its origin label untouched. Otherwise the combined sidecar's CRS is used; for
    /// WGS84-fixed formats a datum-only declaration becomes a geographic CRS. With no declaration
    /// the origin label is cleared.
    /// </summary>
    public void RefreshEffectiveSidecar()
    {
        CrsSidecar? combined = CombinedSidecar();
        FeatureSet.Sidecar = combined;
        if (_formatDeclaredCRS is CoordRef formatRef)
        {
            DeclaredInputRef = formatRef;
            return;
        }
        CoordRef? declared = combined?.CoordRef;
        if (!declared.HasValue && InputFormat is GeoFileFormat format && GeoFileFormatInfo.IsWgs84Fixed(format) && combined?.DatumOnly is Datum datumOnly)
            declared = new CoordRef(datumOnly, Zone.Geographic);
        if (declared is not CoordRef resolved)
        {
            DeclaredInputRef = null;
            FeatureSet.SourceCRSOrigin = "";
            return;
        }
        // Plain JGD2024 is narrowed to a variant from the Draft, then from the sidecar note, and a
        // survey date alone implies Jgd2024D; the variant is kept only if it forms a valid
        // combination with the zone.
        if (resolved.Datum == Datum.Jgd2024)
        {
            Datum? variant = Draft.VariantDatum()
                ?? CrsSidecar.VariantFromNote(combined?.Note)
                ?? (string.IsNullOrEmpty(combined?.EpochInfo?.SurveyDate) ? null : (Datum?)Datum.Jgd2024D);
            if (variant is Datum variantDatum)
            {
                CoordRef candidate = new CoordRef(variantDatum, resolved.Zone);
                if (candidate.IsValidCombination) resolved = candidate;
            }
        }
        DeclaredInputRef = resolved;
        // Labels the origin as the sidecar file when the file's sidecar has a CRS, else as the
        // Draft; after that the auto X/Y columns may need swapping for the new CRS.
        FeatureSet.SourceCRSOrigin = FileSidecar?.CoordRef != null ? "補足ファイル" : "追加情報の入力";
        FeatureSet.SourceCRS = resolved;
        ReorientAutoXYColumns(false);
    }

    public bool InputHasLines
    {
        get { return FeatureSet.Features.Any(f => f.Geometry.Kind is GeometryKind.Line or GeometryKind.Polygon); }
    }

    /// <summary>
    /// Japanese plane rectangular zones (projected but not UTM) put northing in X; UTM and
    /// geographic input treat X as east.
    /// </summary>
    public bool XIsNorth => EffectiveInputRef.Zone.IsProjected && !EffectiveInputRef.Zone.IsUtm;

    public string NorthColumnLabel
    {
        get
        {
            if (EffectiveInputRef.Zone.IsProjected)
                return !EffectiveInputRef.Zone.IsUtm ? "X列（北）" : "北の列（northing）";
            return "緯度列（北）";
        }
    }

    public string EastColumnLabel
    {
        get
        {
            if (EffectiveInputRef.Zone.IsProjected)
                return !EffectiveInputRef.Zone.IsUtm ? "Y列（東）" : "東の列（easting）";
            return "経度列（東）";
        }
    }

    /// <summary>
    /// Shown only while the auto-assigned pair is still the current pair; any later change hides
    /// the note.
    /// </summary>
    public string? AutoColumnNote
    {
        get
        {
            if (InputFormat != GeoFileFormat.Csv || AutoColumns is not AutoColumnsInfo auto || auto.North != LatitudeColumn || auto.East != LongitudeColumn)
                return null;
            string how = !auto.ByXY ? "" : auto.XIsNorth ? "（平面直角座標なので X を北・Y を東に）" : "（UTM・緯度経度なので X を東・Y を北に）";
            return $"列を自動で割り当てました: 北＝列「{auto.North}」・東＝列「{auto.East}」" + how;
        }
    }

    /// <summary>
    /// A CSV written earlier in add-columns mode holds columns per CRS; when the declared CRS
    /// matches such columns they become the coordinates. Nothing happens after the user picks
    /// columns or before a fresh load has recorded auto columns. If nothing matches now but did
    /// before, the recorded auto columns come back.
    /// </summary>
    private void ApplyOutputColumns()
    {
        if (InputFormat != GeoFileFormat.Csv || _loadedAutoColumns is not { } loaded || _userChoseColumns)
            return;
        GeoFeatureSet set = FeatureSet;
        _outputColumnsError = null;
        if (OutputColumnsFor(DeclaredInputRef, set.Headers) is not { } columns)
        {
            if (_appliedOutputColumns.HasValue)
            {
                _lat = loaded.Lat;
                _lon = loaded.Lon;
                HeightColumn = loaded.Height;
                _appliedOutputColumns = null;
            }
            return;
        }
        _lat = columns.North;
        _lon = columns.East;
        if (columns.Height != null) HeightColumn = columns.Height;
        // Clearing AutoColumns stops ReorientAutoXYColumns from swapping columns that came from
        // the output format.
        AutoColumns = null;
        _appliedOutputColumns = (columns.North, columns.East);
        CoordRef declared = DeclaredInputRef!.Value;
        AddLog($"座標系 {declared.DisplayName()} の列（{columns.North}・{columns.East}）を座標に使います（列追加方式で書き出した CSV）");
        string? zoneColumn = columns.ZoneColumn;
        if (zoneColumn == null) return;
        // For columns written under an automatic zone, every row's zone is compared with the
        // declared zone; for example declared zone 9 with rows "9" and "10" gives otherZones
        // ["10"] and a blocking error.
        int zoneIndex = set.Headers.IndexOf(zoneColumn);
        int want = declared.Zone.Number;
        List<string> otherZones = set.Features
            .Select(f => zoneIndex < f.SourceFields.Count ? f.SourceFields[zoneIndex].Trim() : "")
            .Where(z => z.Length > 0 && z != want.ToString(Inv))
            .Distinct()
            .ToList();
        if (otherZones.Count == 0) return;
        _outputColumnsFirst = columns.North;
        _outputColumnsError = $"自動系で書いた列（{columns.North}・{columns.East}）に、宣言の系（{want}）と違う系番号（{string.Join("・", otherZones.Take(5))}）の行があります。"
            + $"系番号の列「{zoneColumn}」で行を系ごとに分けてから読んでください（1 つのファイルは 1 つの座標系で読みます）";
        if (!InputWarnings.Contains(_outputColumnsError))
            InputWarnings.Add(_outputColumnsError);
        AddLog("❌ " + _outputColumnsError);
    }

    private string? MixedZoneError
    {
        get
        {
            if (_outputColumnsError == null || LatitudeColumn != _outputColumnsFirst) return null;
            return _outputColumnsError;
        }
    }

    /// <summary>
    /// Tries the declared CRS first, then its automatic-zone variant for Japanese or UTM zones; the
    /// automatic variant counts only when its zone-number column is present. The ellipsoidal height
    /// column is optional. A missing or automatic declared zone gives null.
    /// </summary>
    private static (string North, string East, string? Height, string? ZoneColumn)? OutputColumnsFor(CoordRef? r, IReadOnlyList<string> headers)
    {
        if (r is not CoordRef declared || declared.Zone.IsAuto) return null;
        List<(CoordRef Ref, bool IsAuto)> candidates = [(declared, false)];
        if (declared.Zone.Kind == ZoneKind.Jp)
            candidates.Add((new CoordRef(declared.Datum, Zone.JpAuto), true));
        if (declared.Zone.Kind == ZoneKind.Utm)
            candidates.Add((new CoordRef(declared.Datum, Zone.UtmAuto), true));
        foreach ((CoordRef candidate, bool isAuto) in candidates)
        {
            string prefix = CsvFormat.ColumnPrefix(candidate);
            string north = prefix + (declared.Zone.IsProjected ? "X" : "lat");
            string east = prefix + (declared.Zone.IsProjected ? "Y" : "lon");
            if (!headers.Contains(north) || !headers.Contains(east)) continue;
            string zoneColumn = prefix + "系番号";
            if (isAuto && !headers.Contains(zoneColumn)) continue;
            return (north, east, headers.Contains(prefix + "ellH") ? prefix + "ellH" : null, isAuto ? zoneColumn : null);
        }
        return null;
    }

    /// <summary>
    /// Swaps north and east when columns were found by X/Y names under one X convention and the CRS
    /// now implies the other. For example X and Y found under UTM give North=Y, East=X; declaring a
    /// Japanese zone then makes North=X. It acts only while the current columns are still those
    /// auto ones.
    /// </summary>
    public void ReorientAutoXYColumns(bool duringLoad = false)
    {
        if (!duringLoad && _isLoadingFile) return;
        if (InputFormat != GeoFileFormat.Csv || AutoColumns is not AutoColumnsInfo auto || !auto.ByXY || auto.XIsNorth == XIsNorth
            || auto.North != LatitudeColumn || auto.East != LongitudeColumn)
            return;
        _lat = auto.East;
        _lon = auto.North;
        AutoColumns = new AutoColumnsInfo(auto.East, auto.North, true, XIsNorth);
        if (AutoColumnNote is string note) AddLog(note);
        RunColumnCheck();
    }

    /// <summary>
    /// CSV is resolved from the selected columns on every call; other formats are returned as read.
    /// </summary>
    public GeoFeatureSet InputFeatureSetForMap()
    {
        if (InputFormat != GeoFileFormat.Csv) return FeatureSet;
        var resolved = CsvFormat.ResolveCoordinates(FeatureSet.Headers, FeatureSet.Points, LatitudeColumn, LongitudeColumn, HeightColumn, NameColumn, EffectiveInputRef, CoordinateDisplayMode, MeshCodeColumn, MeshCodeCenter);
        return new GeoFeatureSet { Features = resolved.Item1.Select(p => new GeoFeatureRecord(p)).ToList() };
    }

    /// <summary>
    /// Null while the input CRS is unset; any datum not listed maps to the 2024 label.
    /// </summary>
    private string? DerivedEpoch
    {
        get
        {
            if (InputCRSIsUnset) return null;
            return EffectiveInputRef.Datum switch
            {
                Datum.Tokyo => "旧日本測地系",
                Datum.Jgd2000 => "測地成果2000",
                Datum.Jgd2011 => "測地成果2011",
                _ => "測地成果2024",
            };
        }
    }

    /// <summary>
    /// False when nothing is loaded, the format is fixed to WGS84, or the format does not need CRS
    /// information; only then does a missing declaration count.
    /// </summary>
    public bool InputCRSIsUnset
    {
        get
        {
            if (InputFormat is not GeoFileFormat format || GeoFileFormatInfo.IsWgs84Fixed(format)) return false;
            if (!NeedsCRSInfo(format)) return false;
            return !DeclaredInputRef.HasValue;
        }
    }

    /// <summary>
    /// Formats that carry their own CRS need information only when their file did not declare one.
    /// </summary>
    public bool NeedsCRSInfo(GeoFileFormat format)
    {
        if (GeoFileFormatInfo.InputItemsNeedingInfo(format).Contains(AdditionalInfoItem.Crs)) return true;
        if (GeoFileFormatInfo.DeclaresCRS(format)) return !_formatDeclaredCRS.HasValue;
        return false;
    }

    /// <summary>
    /// One row per item shown for the format. SourceOf reports the format when the format declares
    /// the CRS; a value in the file wins over the Draft unless the Draft differs, which reports
    /// user input.
    /// </summary>
    public List<SidecarStatusRow> InputSidecarStatus
    {
        get
        {
            if (InputFormat is not GeoFileFormat format) return [];
            CrsSidecar? effective = FeatureSet.Sidecar;
            CrsSidecar? fileSidecar = FileSidecar;
            CrsSidecar? draftSidecar = Draft.IsEmpty ? null : Draft.MakeSidecar();

            bool IsShown(AdditionalInfoItem shown) =>
                GeoFileFormatInfo.InputItemsNeedingInfo(format).Contains(shown)
                || GeoFileFormatInfo.InputOptionalItems(format).Contains(shown)
                || shown == AdditionalInfoItem.Crs && (GeoFileFormatInfo.IsWgs84Fixed(format) || NeedsCRSInfo(format));

            string SourceOf(AdditionalInfoItem sourceItem)
            {
                if (sourceItem == AdditionalInfoItem.Crs && _formatDeclaredCRS.HasValue) return "形式";
                bool inDraft = draftSidecar != null && draftSidecar.Holds(sourceItem);
                if (fileSidecar != null && fileSidecar.Holds(sourceItem))
                {
                    if (inDraft && !draftSidecar!.SameItem(fileSidecar, sourceItem)) return "入力";
                    return InputSidecarPath == null ? "形式" : "補足ファイル";
                }
                return inDraft ? "入力" : "未設定";
            }

            var rows = new List<SidecarStatusRow>();
            foreach (AdditionalInfoItem item in Enum.GetValues<AdditionalInfoItem>().Where(IsShown).ToList())
            {
                string source = SourceOf(item);
                string value = "—";
                switch (item)
                {
                    case AdditionalInfoItem.Crs:
                        if (DeclaredInputRef is CoordRef declaredCrs)
                            value = declaredCrs.DisplayName();
                        else if (GeoFileFormatInfo.IsWgs84Fixed(format))
                            value = "WGS84 緯度経度（形式の規格）";
                        break;
                    case AdditionalInfoItem.Axis:
                        if (effective?.AxisInfo is { } axisInfo)
                            value = axisInfo.Order + " / " + axisInfo.Unit + (axisInfo.Format != null ? " / " + axisInfo.Format : "");
                        else if (format == GeoFileFormat.Dxf)
                            value = "—（設定の X 方向: " + (DxfXAxisNorth ? "北" : "東") + "）";
                        else if (GeoFileFormatInfo.InputOptionalItems(format).Contains(AdditionalInfoItem.Axis))
                            value = "—（形式の既定: " + GeoFileFormatInfo.NativeAxisLabel(format) + "）";
                        else if (format == GeoFileFormat.Worldfile)
                            value = "—（未指定なら " + GeoFileFormatInfo.NativeAxisLabel(format) + " で読みます）";
                        break;
                    case AdditionalInfoItem.Height:
                        if (effective?.HeightInfo?.Datum is string heightName)
                            value = heightName + (effective.HeightInfo.Geoid is string geoidName ? "（ジオイド " + geoidName + "）" : "");
                        else
                            value = "—（形式の既定: " + HeightDatumExtensions.DisplayName(GeoFileFormatInfo.HeightDatum(format)) + "）";
                        break;
                    case AdditionalInfoItem.Epoch:
                        if (effective?.EpochInfo?.GeodeticResults is string results)
                            value = "測地成果 " + results + (effective.EpochInfo.SurveyDate is string epochDate ? "・観測日 " + epochDate : "");
                        else if (DerivedEpoch is string derived)
                            value = "—（座標系から " + derived + "）";
                        break;
                    case AdditionalInfoItem.Encoding:
                        value = effective?.Encoding ?? (DetectedEncoding.Length == 0 ? "—" : DetectedEncoding + "（自動判定）");
                        break;
                }
                string label = item switch
                {
                    AdditionalInfoItem.Crs => "座標参照系",
                    AdditionalInfoItem.Axis => "軸の順序・単位",
                    AdditionalInfoItem.Height => "高さの基準",
                    AdditionalInfoItem.Epoch => "元期（成果の世代）",
                    _ => "文字コード",
                };
                // Missing means unset, not optional for the format, not the CRS of a WGS84-fixed
                // format, not the encoding, and not an epoch that can be derived from the datum.
                bool missing = source == "未設定"
                    && !GeoFileFormatInfo.InputOptionalItems(format).Contains(item)
                    && (item == AdditionalInfoItem.Crs ? !GeoFileFormatInfo.IsWgs84Fixed(format) : item != AdditionalInfoItem.Encoding)
                    && (item != AdditionalInfoItem.Epoch || DerivedEpoch == null);
                rows.Add(new SidecarStatusRow(label, value,
                    source == "未設定" && GeoFileFormatInfo.IsWgs84Fixed(format) && item == AdditionalInfoItem.Crs ? "形式" : source,
                    missing));
            }
            return rows;
        }
    }

    /// <summary>
    /// Items the info sheet offers; the CRS is hidden when the format already declared one.
    /// </summary>
    public List<AdditionalInfoItem> InfoSheetItems
    {
        get
        {
            if (InputFormat is not GeoFileFormat format) return [];
            return Enum.GetValues<AdditionalInfoItem>().Where(item =>
            {
                if (GeoFileFormatInfo.InputItemsNeedingInfo(format).Contains(item)
                    || GeoFileFormatInfo.InputOptionalItems(format).Contains(item)
                    || item == AdditionalInfoItem.Crs && NeedsCRSInfo(format))
                {
                    if (item == AdditionalInfoItem.Crs) return !_formatDeclaredCRS.HasValue;
                    return true;
                }
                return false;
            }).ToList();
        }
    }

    /// <summary>
    /// Looks only at the file's sidecar, not the Draft, so items typed by the user are still listed
    /// here.
    /// </summary>
    public List<AdditionalInfoItem> MissingInfoItems
    {
        get
        {
            if (InputFormat is not GeoFileFormat format) return [];
            CrsSidecar? fileSidecar = FileSidecar;
            return Enum.GetValues<AdditionalInfoItem>().Where(item =>
            {
                if (!GeoFileFormatInfo.InputItemsNeedingInfo(format).Contains(item)
                    && (item != AdditionalInfoItem.Crs || !NeedsCRSInfo(format)))
                    return false;
                if (item == AdditionalInfoItem.Crs && _formatDeclaredCRS.HasValue) return false;
                return !(fileSidecar?.Holds(item) ?? false);
            }).ToList();
        }
    }

    /// <summary>
    /// Of the missing items, drops the encoding, optional items, and the CRS for WGS84-fixed
    /// formats.
    /// </summary>
    public HashSet<AdditionalInfoItem> RequiredInfoItems
    {
        get
        {
            if (InputFormat is not GeoFileFormat format) return [];
            return MissingInfoItems.Where(i =>
                i != AdditionalInfoItem.Encoding
                && !GeoFileFormatInfo.InputOptionalItems(format).Contains(i)
                && (i != AdditionalInfoItem.Crs || !GeoFileFormatInfo.IsWgs84Fixed(format))).ToHashSet();
        }
    }

    public int UnfilledInfoCount => InputSidecarStatus.Count(r => r.IsMissing);

    /// <summary>
    /// The encoding is compared by reference, then by code page, so two distinct objects for the
    /// same code page do not force a reload. Changed encoding for CSV or SIMA, or a changed DXF
    /// axis, re-reads the file with the Draft kept; otherwise only the columns are re-fitted.
    /// </summary>
    public void ApplyDraft()
    {
        Encoding? previousEncoding = _appliedEncoding;
        RefreshEffectiveSidecar();
        Encoding? newEncoding = CombinedSidecar()?.StringEncoding;
        bool axisChanged = InputFormat == GeoFileFormat.Dxf && (CombinedSidecar()?.AxisNorthFirst ?? DxfXAxisNorth) != _appliedDxfAxisNorth;
        bool encodingChanged = !ReferenceEquals(previousEncoding, newEncoding) && previousEncoding?.CodePage != newEncoding?.CodePage;
        if (InputFilePath is string path
            && (encodingChanged && (InputFormat == GeoFileFormat.Csv || InputFormat == GeoFileFormat.Sima) || axisChanged))
        {
            LoadFile(path, true);
        }
        else
        {
            ApplyOutputColumns();
            if (!_appliedOutputColumns.HasValue) ApplyAxisOrderToColumns();
        }
        AddLog("追加情報を反映しました");
    }

    /// <summary>
    /// Tries the input's folder, then the output folder, then the fallback; the first folder that
    /// takes the write wins and IO or access failures move on to the next. When all fail, only
    /// ErrorMessage is set.
    /// </summary>
    public void SaveDraftAsSidecar(string? fallbackDirectory = null)
    {
        if (InputFilePath is not string input) return;
        CrsSidecar sidecar = Draft.MakeSidecar();
        // When the Draft picked a JGD2024 variant but the sidecar's datum reads plain JGD2024, the
        // variant goes into the note, which RefreshEffectiveSidecar reads back.
        if (Draft.VariantDatum() is Datum variant && sidecar.Crs?.Datum == "JGD2024" && variant != Datum.Jgd2024)
            sidecar.Note = "LanraRo 補正系: " + DatumExtensions.DisplayName(variant);
        string fileName = CrsSidecarIO.SidecarFileName(Path.GetFileName(input));
        List<string> folders = new List<string?> { Path.GetDirectoryName(input), OutputFolderPath, fallbackDirectory }
            .Where(d => d != null)
            .Select(d => d!)
            .ToList();
        byte[] bytes = CrsSidecarIO.Encode(sidecar);
        foreach (string folder in folders)
        {
            try
            {
                string target = Path.Combine(folder, fileName);
                FileAccessGuard.Write(target);
                File.WriteAllBytes(target, bytes);
                SavedParameterSidecarPath = target;
                AddLog("追加情報を補足ファイルとして保存: " + target);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        ErrorMessage = "補足ファイルを保存できませんでした（書き込める場所がありません）";
    }

    /// <summary>
    /// Keeps the two chosen columns but decides which one is north from their left-to-right order
    /// in the header. For example headers [A, B] with latitude B and longitude A under "north,east"
    /// make A north and B east. Order strings other than the four recognised ones, missing columns
    /// or one column in both roles change nothing.
    /// </summary>
    public void ApplyAxisOrderToColumns()
    {
        if (InputFormat != GeoFileFormat.Csv || FeatureSet.Sidecar?.AxisInfo?.Order is not string order) return;
        int latIndex = FeatureSet.Headers.IndexOf(LatitudeColumn);
        int lonIndex = FeatureSet.Headers.IndexOf(LongitudeColumn);
        if (latIndex < 0 || lonIndex < 0 || latIndex == lonIndex) return;
        string normalized = order.Replace(" ", "").ToLowerInvariant();
        if (normalized is not ("north,east" or "lat,lon" or "east,north" or "lon,lat")) return;
        bool northFirst = normalized is "north,east" or "lat,lon";
        string firstColumn = latIndex < lonIndex ? LatitudeColumn : LongitudeColumn;
        string secondColumn = latIndex < lonIndex ? LongitudeColumn : LatitudeColumn;
        string north = northFirst ? firstColumn : secondColumn;
        string east = northFirst ? secondColumn : firstColumn;
        if (north != LatitudeColumn)
        {
            _lat = north;
            _lon = east;
            AddLog($"軸の順序 {order} に合わせて座標列を割り当て直しました: 緯度(北)={north}, 経度(東)={east}");
        }
    }

    /// <summary>
    /// Resets the index to the first candidate when it no longer names a candidate; with no
    /// candidates it is left alone.
    /// </summary>
    public void NormalizeTargetRefIndex()
    {
        List<(int Index, CoordRef Ref)> candidates = TargetRefCandidates;
        if (candidates.Count == 0) return;
        if (!candidates.Any(c => c.Index == TargetRefIndex))
            TargetRefIndex = candidates[0].Index;
    }

    /// <summary>
    /// An explicit base path or the input path gets "_out" added; an existing output name keeps its
    /// stem, so changing format only swaps the extension. A trailing ".gfs" is removed from the
    /// stem, so "a.gfs.x" yields "a".
    /// </summary>
    public void UpdateOutputFileName(string? basePath = null)
    {
        static string Stem(string name)
        {
            if (!name.ToLowerInvariant().EndsWith(".gfs")) return name;
            return name.Substring(0, name.Length - 4);
        }

        string stem;
        if (basePath != null)
            stem = Stem(Path.GetFileNameWithoutExtension(basePath)) + "_out";
        else if (OutputFileName.Length > 0)
            stem = Stem(Path.GetFileNameWithoutExtension(OutputFileName));
        else if (InputFilePath is string input)
            stem = Stem(Path.GetFileNameWithoutExtension(input)) + "_out";
        else
            stem = "output";
        OutputFileName = stem + "." + GeoFileFormatInfo.FileExtension(OutputFormat);
    }

    /// <summary>
    /// A chosen mesh-code column replaces the coordinate columns, so no error then; the message
    /// names lat/lon or X/Y according to the input CRS.
    /// </summary>
    private string? CsvColumnsMissingError()
    {
        if (InputFormat != GeoFileFormat.Csv || MeshCodeColumn.Length != 0 || LatitudeColumn.Length != 0 && LongitudeColumn.Length != 0)
            return null;
        if (!EffectiveInputRef.Zone.IsProjected) return "緯度・経度の列を選択してください";
        return "X列・Y列を選択してください";
    }

    /// <summary>
    /// Repeats ConvertFile's CSV checks so the UI can show the problem before converting; an unset
    /// CRS is left to InputCRSIsUnset.
    /// </summary>
    public string? InputReadinessError()
    {
        if (InputFormat != GeoFileFormat.Csv || InputCRSIsUnset) return null;
        if (CsvColumnsMissingError() is string columnsMissing) return columnsMissing;
        if (MixedZoneError is string mixedZone) return mixedZone;
        if (MeshCodeColumn.Length > 0 && EffectiveInputRef.Zone.IsProjected)
            return "メッシュコード列を座標にするときは、入力座標系を地理座標（緯度経度・JGD2011）にしてください。いまは " + EffectiveInputRef.DisplayName() + " です";
        return null;
    }

    /// <summary>
    /// Checks run in order, and the first failure sets ErrorMessage and returns false: input
    /// loaded, output format writable, export lock, CRS set, CSV columns, mixed zones, Direct mode
    /// columns, mesh code with geographic input, name, folder, SIMA zone, database, pos2jgd.
    /// </summary>
    public bool ConvertFile()
    {
        if (InputFilePath == null || InputFormat is not GeoFileFormat inputFormat)
        {
            ErrorMessage = "入力ファイルが選択されていません";
            return false;
        }
        if (!GeoFileFormatInfo.SupportsOutput(OutputFormat))
        {
            ErrorMessage = GeoFileException.WriteUnsupported(OutputFormat).Message;
            return false;
        }
        if (ExportLockCheck?.Invoke() is string locked)
        {
            ErrorMessage = locked;
            AddLog("🔒 " + locked);
            return false;
        }
        if (InputCRSIsUnset)
        {
            ErrorMessage = "入力座標系が未設定です。補足ファイル .acrs を入力ファイルの隣に置くか、「追加情報を入力」で座標参照系を指定してください";
            AddLog("❌ " + ErrorMessage);
            ErrorOpensAdditionalInfo = true;
            return false;
        }
        if (CsvColumnsMissingError() is string columnsMissing)
        {
            ErrorMessage = columnsMissing;
            return false;
        }
        if (InputFormat == GeoFileFormat.Csv && MixedZoneError is string mixedZone)
        {
            ErrorMessage = mixedZone;
            return false;
        }
        if (inputFormat == GeoFileFormat.Csv && OutputFormat == GeoFileFormat.Csv && CsvWriteMode == CsvWriteMode.Direct
            && (LatitudeColumn.Length == 0 || LongitudeColumn.Length == 0))
        {
            ErrorMessage = "「直接書き換え」には書き戻す座標列（緯度・経度、または X・Y）の選択が必要です。メッシュコード列から座標を作るときは「列を追加」を選んでください";
            AddLog("❌ " + ErrorMessage);
            return false;
        }
        if (inputFormat == GeoFileFormat.Csv && MeshCodeColumn.Length > 0 && EffectiveInputRef.Zone.IsProjected)
        {
            ErrorMessage = "メッシュコード列を座標にするときは、入力座標系を地理座標（緯度経度・JGD2011）にしてください。いまは " + EffectiveInputRef.DisplayName() + " です";
            AddLog("❌ " + ErrorMessage);
            ErrorOpensAdditionalInfo = true;
            return false;
        }
        if (OutputFileName.Length == 0)
        {
            ErrorMessage = "出力ファイル名を入力してください";
            return false;
        }
        if (OutputFolderPath is not string outputFolder)
        {
            ErrorMessage = "出力フォルダーが選択されていません";
            return false;
        }
        if (OutputFormat == GeoFileFormat.Sima && ProjectedOutputRefs.Count == 0)
        {
            ErrorMessage = "SIMA出力には平面直角座標系（○系）の出力座標系が必要です。変換画面で系を追加してください。";
            return false;
        }
        // First item is true when the engine's data is usable; the second lists what could not be
        // read.
        var readiness = _transformer.DatabaseReadiness();
        if (!readiness.Item1)
        {
            ErrorMessage = string.Join("、", readiness.Item2) + " を読めないので変換を中止しました。アプリを終了して開き直してください。";
            AddLog("❌ " + ErrorMessage);
            return false;
        }
        try
        {
            LastPos2Jgd = ResolvePos2JgdForConversion();
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
            AddLog("❌ " + ErrorMessage);
            return false;
        }
        // The chosen version is set on the engine before conversion; null clears any earlier
        // choice.
        _transformer.Pos2JgdVersion = LastPos2Jgd?.Id;
        IsConverting = true;
        CancelRequested = false;
        Progress?.Invoke(0.0);
        ConversionCompleted = false;
        LastResultSet = null;
        AddLog($"変換開始: {FeatureCount}点, {GeoFileFormatInfo.DisplayName(inputFormat)} → {GeoFileFormatInfo.DisplayName(OutputFormat)}, 出力座標系{OutputRefs.Count}系");
        if (LastPos2Jgd is Pos2JgdChoice pos2Jgd)
        {
            AddLog($"定常時地殻変動補正（jgd2024d）: {pos2Jgd.Label}・{pos2Jgd.Source}から");
            if (pos2Jgd.Note is string pos2JgdNote)
                AddLog("⚠\uFE0F " + pos2JgdNote);
        }
        try
        {
            PerformConversion(outputFolder);
        }
        finally
        {
            // Reset in finally so an exception from PerformConversion cannot leave the session
            // marked as converting.
            IsConverting = false;
        }
        return ErrorMessage == null;
    }

    /// <summary>
    /// All targets are checked before anything is written. Each file goes to a temporary file in
    /// its target's folder, then existing targets are moved aside as backups and the temporary
    /// files moved in. On any failure, moved outputs are deleted, backups restored and temporary
    /// files removed. If a backup cannot be restored, a new IOException names where the original
    /// remains.
    /// </summary>
    private void CommitFiles(List<(string Target, byte[] Content)> files)
    {
        // Also counts a symbolic link whose target is missing, which File.Exists reports as
        // absent.
        static bool Present(string p) => File.Exists(p) || new FileInfo(p).LinkTarget != null;

        foreach (var file in files)
        {
            FileAccessGuard.Write(file.Target);
            if (Directory.Exists(file.Target))
                throw new IOException("同じ名前のフォルダがあるので書けません: " + file.Target);
        }
        var temps = new List<string>();
        var moved = new List<string>();
        var backups = new List<(string Dest, string Bak)>();
        try
        {
            foreach (var file in files)
            {
                // Placed beside the target, with a unique name, so the later File.Move stays in
                // the same folder.
                string temp = Path.Combine(Path.GetDirectoryName(file.Target)!, $".{Path.GetFileName(file.Target)}.{Guid.NewGuid():N}.tmp");
                temps.Add(temp);
                File.WriteAllBytes(temp, file.Content);
            }
            for (int i = 0; i < files.Count; i++)
            {
                string dest = files[i].Target;
                if (Present(dest))
                {
                    if (!AllowOverwrite)
                        throw new IOException("書き出しの間に同じ名前のファイルができたので書きませんでした: " + dest);
                    string bak = Path.Combine(Path.GetDirectoryName(dest)!, $".{Path.GetFileName(dest)}.{Guid.NewGuid():N}.bak");
                    File.Move(dest, bak);
                    backups.Add((dest, bak));
                }
                // Does not overwrite, so a file that appears between the backup and this move
                // makes the commit fail instead of being replaced.
                File.Move(temps[i], dest, false);
                moved.Add(dest);
            }
        }
        catch (Exception ex)
        {
            foreach (string written in moved)
                TryIo(() => File.Delete(written));
            var unrestored = new List<string>();
            foreach (var (dest, bak) in backups)
            {
                string? error = TryIo(() => File.Move(bak, dest, true));
                if (error != null)
                    unrestored.Add($"{dest} は {bak} に残っています（{error}）");
            }
            foreach (string temp in temps)
                TryIo(() =>
                {
                    if (File.Exists(temp)) File.Delete(temp);
                });
            if (unrestored.Count > 0)
            {
                string message = ex.Message + "。元のファイルを戻せませんでした: " + string.Join("・", unrestored);
                AddLog("❌ " + message);
                throw new IOException(message, ex);
            }
            throw;
        }
        // Backups are deleted only after every file is in place; a backup that cannot be deleted
        // is logged and does not fail the commit.
        foreach (var (_, bak) in backups)
        {
            string? error = TryIo(() => File.Delete(bak));
            if (error != null)
                AddLog($"⚠\uFE0F 置き換えた元のファイルの控えを消せませんでした（中身は前のもの。消してかまいません）: {bak}（{error}）");
        }
    }

    /// <summary>
    /// Returns null on success or the message of an IO or access error; other exceptions propagate.
    /// </summary>
    private static string? TryIo(Action action)
    {
        try
        {
            action();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Picks the target CRS like the preview does; in add-columns mode with several CRSs the first
    /// is the target and a note lists all of them.
    /// </summary>
    private CrsSidecar MakeOutputSidecar(ConversionResultSet resultSet, FileWriteOptions options)
    {
        List<CoordRef> refs = resultSet.OutputRefs;
        CoordRef target;
        var notes = new List<string>();
        if (GeoFileFormatInfo.IsWgs84Fixed(OutputFormat))
            target = CoordRef.Wgs84;
        else if (RequiresSingleTargetRef && options.TargetRefIndex < refs.Count)
            target = refs[options.TargetRefIndex];
        else
        {
            target = refs.Count > 0 ? refs[0] : CoordRef.Wgs84;
            if (refs.Count > 1)
                notes.Add("列追加方式: " + string.Join(" / ", refs.Select(x => x.DisplayName())) + " を列で併記");
        }
        int? zoneNumber = null;
        // For an automatic zone the sidecar records the first positive zone number found among the
        // points' results for that CRS.
        if (target.Zone.IsAuto)
        {
            int index = refs.IndexOf(target);
            if (index >= 0)
            {
                zoneNumber = resultSet.Points
                    .Select(p => index < p.Results.Count && p.Results[index] is { ZoneNumber: > 0 } value ? value.ZoneNumber : (int?)null)
                    .FirstOrDefault(z => z.HasValue);
            }
        }
        int targetIndex = refs.IndexOf(target);
        // A height datum is written only when some vertex of a complete feature has an output
        // height for the target CRS.
        HeightDatum? heightDatum = resultSet.CompleteFeatures.Any(f => f.Geometry.AllVertices.Any(p => VertexHasOutputHeight(p, targetIndex)))
            ? GeoFileFormatInfo.HeightDatum(OutputFormat)
            : null;
        if (!string.IsNullOrEmpty(resultSet.InputSidecar?.Note))
            notes.Add("入力の補足ファイル note: " + resultSet.InputSidecar.Note);
        if (!string.IsNullOrEmpty(resultSet.InputSidecar?.EpochInfo?.SurveyDate))
            notes.Add("入力の観測日: " + resultSet.InputSidecar.EpochInfo.SurveyDate);
        notes.Add("入力座標系: " + resultSet.InputRef.DisplayName());
        if (OutputNote.Length > 0)
            notes.Add(OutputNote);
        SaveOutputSidecarDefaults();
        CrsSidecar sidecar = CrsSidecar.ForOutput(options.OutputFileName, OutputFormat, target, zoneNumber, heightDatum, resultSet.GeoidModel,
            GeoFileFormatInfo.AllowsEncodingChoice(OutputFormat) ? options.EncodingLabel : null, string.Join("。", notes), options.DxfXAxisNorth);
        if (sidecar.EpochInfo != null)
        {
            string surveyDate = OutputSurveyDate.Length != 0 ? OutputSurveyDate : resultSet.InputSidecar?.EpochInfo?.SurveyDate ?? "";
            if (surveyDate.Length > 0) sidecar.EpochInfo.SurveyDate = surveyDate;
            if (OutputHeightRev.Length > 0) sidecar.EpochInfo.HeightRev = OutputHeightRev;
        }
        // The pos2jgd version is recorded, creating the epoch block if needed, whenever the target
        // datum uses it.
        if (UsesPos2Jgd(target.Datum) && LastPos2Jgd is Pos2JgdChoice pos2Jgd)
        {
            sidecar.EpochInfo ??= new CrsSidecar.Epoch();
            sidecar.EpochInfo.Pos2Jgd = pos2Jgd.Id;
        }
        return sidecar;
    }

    /// <summary>
    /// Japanese zones take the central meridian from the projection's origin table and UTM zones
    /// use 6n−183, so zone 54 gives 141°. Distance is Δlon × cos(lat) × 111.32 km; at 35°N and
    /// 145°E that is 4 × 0.819 × 111.32 ≈ 365 km, which exceeds 250. Other zone kinds always return
    /// false.
    /// </summary>
    private static bool IsFarFromZone(CoordRef r, double lat, double lon)
    {
        double? centralMeridian = null;
        if (r.Zone.Kind == ZoneKind.Jp)
        {
            if (GaussKrugerProjection.Origins.TryGetValue(r.Zone.Number, out var origin))
                centralMeridian = origin.Item2;
        }
        else if (r.Zone.Kind == ZoneKind.Utm)
        {
            centralMeridian = r.Zone.Number * 6 - 183;
        }
        if (centralMeridian is not double meridian) return false;
        return Math.Abs(lon - meridian) * Math.Cos(lat * Math.PI / 180.0) * 111.32 > FarFromZoneKm;
    }

    /// <summary>
    /// Position of the named header, or null when it is absent.
    /// </summary>
    private static int? IndexOrNull(List<string> headers, string name)
    {
        int index = headers.IndexOf(name);
        return index >= 0 ? index : null;
    }

    /// <summary>
    /// Each entry is stamped with the local time as hours, minutes and seconds.
    /// </summary>
    public void AddLog(string message)
    {
        string time = DateTime.Now.ToString("HH:mm:ss", Inv);
        LogMessages.Add("[" + time + "] " + message);
    }

    /// <summary>
    /// Keeps the previous choice only on reload and only when it is non-empty and still a header;
    /// otherwise the auto result.
    /// </summary>
    private static string PreviousOrAuto(string previous, string auto, bool isReload, GeoFeatureSet set)
    {
        if (!isReload || previous.Length <= 0 || !set.Headers.Contains(previous)) return auto;
        return previous;
    }

    /// <summary>
    /// Both present gives the sum, for example 1.5 and 2.0 give 3.5; otherwise first is returned
    /// unchanged, so a missing first value gives null even when second has a value.
    /// </summary>
    internal static double? SumOrFirst(double? first, double? second)
    {
        if (first is double a && second is double b) return a + b;
        return first;
    }

    /// <summary>
    /// North and east columns chosen automatically, whether they were found by X/Y names, and the X
    /// direction in force when they were chosen.
    /// </summary>
    public sealed record AutoColumnsInfo(string North, string East, bool ByXY, bool XIsNorth);
}

/*
 * Builds one row per entry of a batch-check result's files array, numbering rows from 1 and
 * turning each entry's status into a state label and detail text through Describe, then counts
 * rows per label into Summary. Selected drives whether both commands are enabled. Opening a row
 * passes its file path to the callback the caller supplied. Recheck reloads the file in a fresh
 * conversion session, overwrites that row's State, Detail and Format in place and recounts Summary.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GeoConverterJP.Engine;
using GeoConverterJP.Formats;

namespace GeoConverterJP.ViewModels;

/// <summary>
/// `--csv` の files 配列を一覧化して、選んだ UGC を開き直す・再調査する。
/// </summary>
public partial class UgcFileListViewModel : ObservableObject
{
    private readonly Action<string> _open;

    public UgcFileListViewModel(
        string title,
        IEnumerable<JsonObject> files,
        Action<string> open)
    {
        Title = title;
        _open = open;
        // The counter is incremented before it is assigned, so the first row gets Number 1.
        var n = 0;
        foreach (var f in files)
        {
            var (state, detail) = Describe(f);
            Rows.Add(new UgcFileRow
            {
                Number = ++n,
                File = f["file"]?.GetValue<string>() ?? "",
                Format = f["format"]?.GetValue<string>() ?? "",
                State = state,
                Detail = detail,
            });
        }
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // The counts compare against the exact label strings that Describe returns. A row with any
        // other label would count only toward the total.
        Summary = $"{Rows.Count} 件: 合格 {Rows.Count(r => r.State == "合格")}・足りない {Rows.Count(r => r.State == "足りない")}・食い違い {Rows.Count(r => r.State == "食い違い")}・失敗 {Rows.Count(r => r.State == "失敗")}";
    }

    public string Title { get; }

    public ObservableCollection<UgcFileRow> Rows { get; } = new();
    [ObservableProperty] private string summary;
    /// <summary>
    /// Each change of Selected re-queries CanExecute on both commands, so their buttons enable as
    /// soon as a row is picked and disable when it is cleared.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenSelectedCommand)), NotifyCanExecuteChangedFor(nameof(RecheckCommand))]
    private UgcFileRow? selected;

    private bool HasSelection => Selected != null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void OpenSelected()
    {
        if (Selected is { } r) _open(r.File);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Recheck()
    {
        if (Selected is not { } r) return;
        try
        {
            // A new session is created on every recheck, so nothing from earlier loads carries
            // over.
            var session = new FileConversionSession(new IxbeVoTransformer(), null);
            session.LoadFile(r.File, false);
            // A load error marks the row as failed and returns before Format is touched.
            if (session.ErrorMessage is { } msg)
            {
                r.State = "失敗";
                r.Detail = msg;
                return;
            }
            // If the session reports no input format, or RawValue yields null, the format from the
            // batch result is kept.
            r.Format = (session.InputFormat is { } ff ? GeoFileFormatInfo.RawValue(ff) : null) ?? r.Format;
            var missing = session.InputSidecarStatus.Where(x => x.IsMissing).Select(x => x.Item).ToList();
            // The state depends only on whether the input CRS is set. When it is set, any missing
            // sidecar items are not reported in Detail.
            if (!session.InputCRSIsUnset)
            {
                r.State = "合格";
                r.Detail = "";
            }
            else
            {
                r.State = "足りない";
                r.Detail = string.Join("・", missing);
            }
        }
        catch (Exception ex)
        {
            r.State = "失敗";
            r.Detail = ex.Message;
        }
        // 点検し直した行の状態を件数にも入れる
        finally { UpdateSummary(); }
    }

    private static (string state, string detail) Describe(JsonObject f)
    {
        // A status that is absent, null or unrecognised falls through to the failure label, with
        // the entry's error text or an empty string.
        switch (f["status"]?.GetValue<string>())
        {
            case "ok":
                return ("合格", "");
            case "missing_parameters":
                // Null labels are dropped and duplicates removed. For example, labels A, A, B
                // become "A・B".
                return ("足りない",
                    string.Join("・", (f["missing"] as JsonArray ?? new JsonArray())
                        .Select(m => m?["label"]?.GetValue<string>()).OfType<string>().Distinct()));
            case "invalid_input":
                // Conflicts come first, then invalid values, all joined with the same separator.
                // Absent arrays count as empty.
                return ("食い違い",
                    string.Join("・",
                        (f["conflicts"] as JsonArray ?? new JsonArray())
                            .Select(c => $"{c?["id"]}: ファイル {c?["file"]}／.acrs {c?["acrs"]}")
                            .Concat((f["invalid"] as JsonArray ?? new JsonArray())
                                .Select(v => $"{v?["id"]}={v?["value"]}（{v?["reason"]}）"))));
            default:
                return ("失敗",
                    f["error"]?.GetValue<string>() ?? "");
        }
    }
}

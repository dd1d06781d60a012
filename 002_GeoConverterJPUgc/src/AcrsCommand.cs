/*
 * Handles the acrs subcommands. audit and apply are passed to AcrsAudit with the first word
 * removed, while show and set are handled here. Show finds a sidecar, either the named .acrs file
 * itself or through CrsSidecarIO.Load for a data file, and prints its fields. Set checks the
 * options, builds the sidecar through AdditionalInfoDraft, fills in the EPSG code and note, and
 * writes it beside the data file, and it refuses to replace an existing one without --overwrite.
 * Failures that are not usage errors go to stderr, or out as a JSON error, and return Failed.
 */
using System.Text;
using System.Text.Json.Nodes;
using GeoConverterJP.Formats;

namespace GeoConverterJP.Ugc;

// ---------------------------------------------------------------
// ugc acrs - 補足ファイル（.acrs）の確認・作成。
// ---------------------------------------------------------------

/// <summary>ugc acrs（show=読む・set=書く）。</summary>
public static class AcrsCommand
{
    /// <summary>ugc acrs &lt;show|set|audit|apply&gt; …。</summary>
    public static UgcExit Run(UgcArgs a, List<String> rest)
    {
        // audit and apply are matched before the count check, so they can take any number of
        // further arguments.
        if (rest.Count > 0 && rest[0] == "audit")
        {
            return AcrsAudit.Audit(a, rest.Skip(1).ToList());
        }
        if (rest.Count > 0 && rest[0] == "apply")
        {
            return AcrsAudit.Apply(a, rest.Skip(1).ToList());
        }
        // show and set both need exactly the subcommand word and one file.
        if (rest.Count != 2)
        {
            throw new UsageException("ugc acrs show <ファイル> か ugc acrs set <ファイル> --crs <座標系> [--axis …] [--height …] [--geoid …] [--encoding …]（ほかに acrs audit・acrs apply）");
        }
        String sub = rest[0];
        String file = rest[1];

        return sub switch
        {
            "show" => Show(a, file),
            "set" => Set(a, file),
            _ => throw new UsageException("知らないサブコマンドです: acrs " + sub + "（show か set）"),
        };
    }

    /// <summary>ugc acrs show &lt;ファイル&gt;。</summary>
    private static UgcExit Show(UgcArgs a, String file)
    {
        a.Allow("acrs show");
        // The check runs on the argument as given, before it is turned into a full path.
        UgcSandbox.Check(file, "補足ファイル");
        (CrsSidecar Sidecar, String Path)? loaded = file.EndsWith(".acrs", StringComparison.OrdinalIgnoreCase) && File.Exists(file)
            ? (CrsSidecarIO.Decode(File.ReadAllBytes(file)), Path.GetFullPath(file))
            : CrsSidecarIO.Load(Path.GetFullPath(file));
        // A .acrs name that does not exist falls through to Load, and a null result from Load
        // lands here as "no sidecar", returning Failed rather than throwing.
        if (loaded is not (var sidecar, var path))
        {
            String msg = "補足ファイル .acrs がありません: " + file;
            if (a.Json)
            {
                JsonOut.PrintError("acrs", UgcExit.Failed, msg);
            }
            else
            {
                Console.Error.WriteLine("ugc: " + msg);
            }
            return UgcExit.Failed;
        }

        if (a.Json)
        {
            JsonObject obj = JsonOut.Envelope("acrs", UgcExit.Ok);
            obj["path"] = path;
            // 中身は書き出しと同じ形。
            obj["acrs"] = System.Text.Json.Nodes.JsonNode.Parse(
                Encoding.UTF8.GetString(CrsSidecarIO.Encode(sidecar)));
            // The crs id is added only when the sidecar resolves to a CoordRef; otherwise the key
            // is absent.
            if (sidecar.ResolvedCoordRef is CoordRef r)
            {
                obj["crs"] = CrsArg.Id(r);
            }
            JsonOut.Print(obj);
            return UgcExit.Ok;
        }

        UgcConsole.Out.WriteLine("補足ファイル: " + path);
        // Each field that is missing prints — instead of a value.
        UgcConsole.Out.WriteLine("  座標系: " + (sidecar.ResolvedCoordRef is CoordRef rr
            ? CrsArg.Id(rr) + "（" + rr.DisplayName() + "）"
            : "—"));
        UgcConsole.Out.WriteLine("  軸: " + (sidecar.AxisInfo is CrsSidecar.Axis ax ? ax.Order + " / " + ax.Unit : "—"));
        UgcConsole.Out.WriteLine("  高さ: " + (sidecar.HeightInfo is CrsSidecar.Height ht
            ? ht.Datum + (ht.Geoid != null ? "（ジオイド " + ht.Geoid + "）" : "")
            : "—"));
        UgcConsole.Out.WriteLine("  文字コード: " + (sidecar.Encoding ?? "—"));
        // A null or empty note prints no line at all.
        if (sidecar.Note is String note && note.Length > 0)
        {
            UgcConsole.Out.WriteLine("  備考: " + note);
        }
        return UgcExit.Ok;
    }

    /// <summary>ugc acrs set &lt;ファイル&gt; --crs …。</summary>
    private static UgcExit Set(UgcArgs a, String file)
    {
        a.Allow("acrs set", "--crs", "--axis", "--height", "--geoid", "--encoding", "--overwrite");

        String? crsArg = a.Value("--crs");
        if (crsArg is null)
        {
            throw new UsageException("--crs がありません（例 jgd2011:jp:9・jgd2011:jp9・jgd2024:geographic・tokyo:jp:auto・jgd2011:utm:54・epsg:6677）");
        }
        CoordRef resolved = CrsArg.Parse(crsArg);
        // An auto zone parses without error but is rejected here, so for example tokyo:jp:auto
        // fails while jgd2011:jp:9 is accepted.
        if (resolved.Zone.IsAuto)
        {
            throw new UsageException("補足ファイルの座標系に auto は使えません（系番号を指定してください）");
        }

        // The path is made absolute, so GetDirectoryName below returns the file's folder and not
        // null.
        String path = Path.GetFullPath(file);
        UgcSandbox.Check(path, "補足ファイルを書く元のファイル");
        if (!File.Exists(path))
        {
            throw new UsageException("ファイルがありません: " + file);
        }

        AdditionalInfoDraft draft = new();
        CrsArg.ApplyToDraft(resolved, draft);
        // Each option is applied only when it is given, after ApplyToDraft, so an omitted option
        // leaves that field as the draft already holds it.
        if (a.Value("--axis") is String ax)
        {
            // The allowed values are compared exactly and case-sensitively, so "North,East" is a
            // usage error.
            if (ax != "north,east" && ax != "east,north" && ax != "lat,lon" && ax != "lon,lat")
            {
                throw new UsageException("--axis は north,east・east,north・lat,lon・lon,lat のどれかです");
            }
            draft.AxisOrder = ax;
        }
        if (a.Value("--height") is String ht)
        {
            if (ht != "ellipsoidal" && ht != "TP" && ht != "none")
            {
                throw new UsageException("--height は ellipsoidal・TP・none のどれかです");
            }
            draft.HeightDatum = ht;
        }
        if (a.Value("--geoid") is String geoid)
        {
            if (geoid != "2011" && geoid != "2024")
            {
                throw new UsageException("--geoid は 2011 か 2024 です");
            }
            draft.Geoid = geoid;
        }
        if (a.Value("--encoding") is String enc)
        {
            // The encoding is stored as given, without checking it against any list.
            draft.Encoding = enc;
        }

        CrsSidecar sidecar = draft.MakeSidecar();
        // Only the bare file name is recorded, so the sidecar names its data file relative to its
        // own folder.
        sidecar.File = Path.GetFileName(path);

        // EPSG は本体が持っている表から引く。
        if (sidecar.Crs is CrsSidecar.CRS crs)
        {
            // The EPSG code is recomputed from the datum, system and zone, and a null System is
            // passed as an empty string.
            crs.Epsg = CrsSidecar.Epsg(resolved.Datum, crs.System ?? "", crs.Zone);
        }
        // The existing note is replaced by whatever WithVariantNote returns for this datum.
        sidecar.Note = CrsSidecar.WithVariantNote(sidecar.Note, resolved.Datum);

        String sidecarPath = Path.Combine(Path.GetDirectoryName(path)!, CrsSidecarIO.SidecarFileName(Path.GetFileName(path)));
        // The existing-file check comes before the sandbox check on the sidecar path, so a refusal
        // here never reaches the write.
        if (File.Exists(sidecarPath) && !a.Flag("--overwrite"))
        {
            String msg = "補足ファイルが既にあります: " + sidecarPath + "（書き換えるときは --overwrite）";
            if (a.Json)
            {
                JsonOut.PrintError("acrs", UgcExit.Failed, msg);
            }
            else
            {
                Console.Error.WriteLine("ugc: " + msg);
            }
            return UgcExit.Failed;
        }
        UgcSandbox.Check(sidecarPath, "補足ファイル");
        // WriteAllBytes replaces the whole file, which is how --overwrite takes effect.
        File.WriteAllBytes(sidecarPath, CrsSidecarIO.Encode(sidecar));

        if (a.Json)
        {
            JsonObject obj = JsonOut.Envelope("acrs", UgcExit.Ok);
            obj["path"] = sidecarPath;
            obj["crs"] = CrsArg.Id(resolved);
            JsonOut.Print(obj);
        }
        else
        {
            UgcConsole.Out.WriteLine($"書きました: {sidecarPath}（{resolved.DisplayName()}）");
        }
        return UgcExit.Ok;
    }
}

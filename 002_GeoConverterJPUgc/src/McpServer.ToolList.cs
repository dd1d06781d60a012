/*
 * Builds the list of tools the server offers, as JSON objects in Japanese. Small local helpers
 * produce JSON Schema fragments. The shared `crs` text and the `inputs` schema are reused across
 * many tools. Each tool entry is made by `Tool` from a name, a title, a description, a schema from
 * `Schema` and three flags from `Annotations`. Once the whole array is built, the `ugc_geoid` entry
 * is removed when `IxbeVoDesktop.Capabilities.Geoid` is false, so the returned list depends on
 * that capability at the moment of the call.
 */
using System.Linq;
using System.Text.Json.Nodes;
using IxbeVo.Desktop;

namespace GeoConverterJP.Ugc;

public static partial class McpServer
{
    /// <summary>
    /// Every node is created inside this method, so each call returns a new array whose nodes have
    /// no links to earlier results. The tools come out in the order of the `tools` collection
    /// below; removing an entry afterwards keeps the order of the rest.
    /// </summary>
    private static JsonArray ToolList()
    {
        // Creates a string property holding only a type and the given description. Each call
        // returns a new `JsonObject`. This matters because in System.Text.Json a node can have
        // only one parent, so one instance can't be placed under two properties.
        static JsonObject Str(string description) => new() { ["type"] = "string", ["description"] = description };
        // Creates a boolean property in the same way. The schema records no default; the defaults
        // the tools use appear only in the description text, for example "既定 false".
        static JsonObject Bool(string description) => new() { ["type"] = "boolean", ["description"] = description };
        // Creates a number property with no range limits. Any bounds, such as the metre value for
        // `threshold` or a `distance`, are not enforced by the schema and are left to the code
        // that reads the arguments.
        static JsonObject Num(string x) => new() { ["type"] = "number", ["description"] = x };
        // Creates the page-size property shared by the paged tools: an integer from 1 to `MaxPage`
        // inclusive. The description is an interpolated string, so `DefaultPage` and `MaxPage` are
        // read when the list is built and the text can't drift from the constants. A request
        // outside 1..`MaxPage` breaks the schema.
        static JsonObject PageLimit() => new()
        {
            ["type"] = "integer",
            ["minimum"] = 1,
            ["maximum"] = MaxPage,
            ["description"] =
                $"1 回に返す件数（既定 {DefaultPage}・最大 {MaxPage}）",
        };
        // Creates the zero-based paging offset with `minimum` 0. The caller's text comes first,
        // and a fixed note is appended tying the offset to the previous response's `nextOffset`
        // and pointing to the `nextCursor` route through `ugc_next`. For example, `Offset("files
        // の何件目から返すか")` yields that phrase followed by the note.
        static JsonObject Offset(string y) => new()
        {
            ["type"] = "integer",
            ["minimum"] = 0,
            ["description"] = y + "（0 始まり。前の応答の nextOffset。ふつうは nextCursor を ugc_next に渡せばよい）",
        };
        // Accepts either one string or a non-empty array of strings. The description is on the
        // outer object, so it applies whichever `anyOf` branch matches. `"wgs84"` and
        // `["wgs84","jgd2011:jp:9"]` are both valid, while `[]` fails because of `minItems` 1. It
        // is used where several output coordinate systems may be given.
        static JsonObject StrOrList(string description) => new()
        {
            ["description"] = description,
            ["anyOf"] = new JsonArray
            {
                new JsonObject { ["type"] = "string" },
                new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["minItems"] = 1,
                },
            },
        };
        // This single example text is appended to every coordinate-system parameter in the file
        // (`from`, `to`, `crs`, `crs2`). Editing it changes all of those descriptions together. It
        // is `const`, so it joins with string literals at compile time and is not a fresh node, so
        // reusing it has no parent problem.
        const string crs =
            "座標系（例 jgd2011:jp:9・jgd2024:geographic・tokyo:jp:9・jgd2011:utm:54・wgs84・epsg:6677。" +
            "出力なら jgd2011:jp:auto・wgs84:utm:auto で系・帯を自動。一覧は ugc_list の what=crs）";
        // Describes one point as an array of two or three numbers in the value1, value2 and
        // optional height order the tools' descriptions give. `[35.6, 139.7]` and `[35.6, 139.7,
        // 40.0]` are valid, while a single number or four numbers fail `minItems` or `maxItems`.
        // The caller's text becomes the description.
        static JsonObject PointSchema(string description) => new()
        {
            ["type"] = "array",
            ["items"] = new JsonObject { ["type"] = "number" },
            ["minItems"] = 2,
            ["maxItems"] = 3,
            ["description"] = description,
        };
        // The file-pattern list shared by `ugc_check`, `ugc_convert` and `ugc_acrs_audit`. It
        // requires at least one string. Within this method it is only ever inserted as
        // `DeepClone()` copies, because attaching the same node under a second parent makes
        // System.Text.Json throw. This object itself stays unattached.
        var inputs = new JsonObject
        {
            ["type"] = "array",
            ["items"] = new JsonObject { ["type"] = "string" },
            ["minItems"] = 1,
            ["description"] = "入力ファイルのパスかパターン（* ? **）。許可フォルダの中だけ",
        };
        // Each entry pairs a tool name and title with a description that tells the assistant when
        // to use the tool, when to prefer a sibling, and what it costs. The second argument of
        // `Schema` lists the required properties. `ugc_info` and `ugc_geoid` pass an empty
        // list; `ugc_geoid` needs none because `operation=max` takes no point. The `Annotations` flags
        // differ by tool. The tools described as read-only and free get `(true, false, true)`.
        // `ugc_convert` and `ugc_acrs_apply` get `(false, true, false)`, `ugc_acrs_set` gets
        // `(false, true, true)`, and `ugc_acrs_audit`, `ugc_geometry` and `ugc_diff` get `(false,
        // false, false)`. `ugc_inspect`, `ugc_geoid` and `ugc_quake` pass their extra properties
        // through `SpotProps`. `events` takes its `maxItems` from `BatchLimit` rather than a
        // literal. The last tool takes its name from `NextTool`, so the name stays in step with
        // the places that read it.
        JsonNode[] tools =
        [
            Tool("ugc_info", "版と状態",
                "UwGCnv の版・エディション（全変換版／限定版）・ライセンスの状態・同梱データの版・許可フォルダ（allowedFolders）" +
                "を返す。同梱データの版は data.datasets に、データごとの id（jgd2024d など）・人が読める名前" +
                "（name 例 pos2jgd 202610）・年月（yearMonth）・適用期間などを返す（data.versions は前からのハッシュ）。" +
                "読むだけ・無料。",
                Schema(new JsonObject(), []), Annotations(true, false, true)),
            Tool("ugc_list", "形式・座標系の一覧",
                "読み書きできるファイル形式（what=formats）か、指定できる座標系（what=crs。format でその形式が書ける座標系に絞る）を返す。読むだけ・無料。",
                Schema(new JsonObject
                {
                    ["what"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray { "formats", "crs" } },
                    ["format"] = Str("形式名（what=crs のときだけ。例 sima・kml）"),
                }, ["what"]), Annotations(true, false, true)),
            Tool("ugc_check", "ファイルの点検",
                "ファイルを読んで、変換に足りない情報（座標系など）が無いかを返す（ugc_convert の前に）。多数の" +
                "ファイルの .acrs をまとめて点検するなら ugc_acrs_audit。足りなければ status=missing_parameters と missing（.acrs の項目 ID）。" +
                "座標系・系番号は推測で埋めず、利用者に聞いてから from か in_acrs で渡し直すこと。" +
                "何も書かない・無料。",
                Schema(new JsonObject
                {
                    ["inputs"] = inputs.DeepClone(),
                    ["from"] = Str("入力の座標系（足りないときだけ。利用者が答えた値）。" + crs),
                    ["in_acrs"] = Str("入力に共通の補足ファイル .acrs のパス"),
                }, ["inputs"]), Annotations(true, false, true)),
            Tool("ugc_point", "1 点の座標変換",
                "1 点の座標を別の座標系に変換する（補正・ジオイド込み）。1 点は value1・value2、複数の点は points でまとめて（1 回 64 点まで。もっと多い点はファイルにして ugc_convert で）。" +
                "ジオイド高だけなら ugc_geoid、地震で動いた量なら ugc_quake、地点のまとめなら ugc_inspect を使う。" +
                "地理座標は value1=緯度・value2=経度（十進の度）、平面直角は value1=X（北）・value2=Y（東）、" +
                "UTM は value1=北・value2=東（m）。" +
                "結果の行に quakeGaps があれば、その変換が通る地震の補正パラメータが作られていない区域（穴）にある地点。" +
                "excluded=true の地震の補正は入っていない（補正量 0 ではなく計算できない）ので、message の理由を利用者に必ず伝える。" +
                "結果の行ごとに movement（入力の点からの水平の移動量 horizontal〔m〕・北・東・向き azimuth〔真北から右回り〕・direction〔16 方位〕。高さを入れたら up＝標高の差）を返すので、「どれだけ動いた」に ugc_measure を別に呼ばない。" +
                "jgd2024c・jgd2024d の行には dataVersion（補正パラメータの版）、海上など範囲の端なら edgeNote が付く。" +
                "jgd2024d・jgd2024bd の行には pos2jgd（使った版 version・適用期間 validPeriod・選んだ理由 source〔指定・観測日・今日〕・note〔版の間の期間・期間の外の注意〕）が付く。note があれば利用者に必ず伝える。" +
                "height は既定で楕円体高（height_kind=TP で標高）。結果を返すだけでファイルは書かない・無料（1 点ずつの計算の枠・合わせて 1 日 64 回で 1 回。ライセンス・試用なら無制限）。",
                Schema(new JsonObject
                {
                    ["value1"] = Num("緯度（度）または X・北（m）"),
                    ["value2"] = Num("経度（度）または Y・東（m）"),
                    ["height"] = Num("高さ（m・任意）"),
                    ["height_kind"] = new JsonObject
                    {
                        ["type"] = "string", ["enum"] = new JsonArray { "ellipsoidal", "TP" },
                        ["description"] = "高さの種類（既定 ellipsoidal）",
                    },
                    ["from"] = Str("入力の座標系。" + crs),
                    ["to"] = StrOrList("出力の座標系（複数可）。" + crs),
                    ["pos2jgd"] = Str("jgd2024d・jgd2024bd（定常時補正）に使う POS2JGD の版（例 202607。auto か省略＝自動）。" +
                        "自動は 観測日（date）→ 今日 の順で、その日が適用期間に入る版。利用者が版や観測日を言ったときだけ渡す（推測しない）。" +
                        "to に jgd2024d@202607 と書いても同じ。版の一覧は ugc_info の data.pos2jgdVersions"),
                    ["date"] = Str("観測日（YYYY-MM-DD）。jgd2024d・jgd2024bd の版をこの日で選ぶ（pos2jgd を渡したときは使わない）"),
                    ["points"] = BatchSchema("複数の点をまとめて計算するとき（1 回 64 点まで）: " +
                        "[[値1, 値2], [値1, 値2, 高さ], …]。" +
                        "点ごとに from などを変えるなら {\"value1\":…, \"value2\":…, \"from\":…} も書ける。value1／value2 の代わりに使い、ほかの引数は全部の点に共通。" +
                        "結果は items に points の順で、1 点が誤りでもほかの点は返す。無料の回数は点ごとに 1 回"),
                }, ["from", "to"]), Annotations(true, false, true)),
            Tool("ugc_measure", "距離・方位角・方向角",
                "2 点の距離と角（operation=distance・bearing）か、起点と距離・角からの終点（operation=destination）" +
                "を計算する。1 組は point1・point2、複数の組は pairs でまとめて（distance・bearing・1 回 64 組まで）。図形の面積・周長は ugc_geometry。" +
                "点は [値1, 値2]（高さを付けるなら [値1, 値2, 高さ]）。並びは ugc_point と同じ（地理=緯度・経度、平面直角=X（北）・Y（東）、UTM=北・東）。" +
                "返す値: geodesicDistance（楕円体面上の距離・m）・azimuth12／21（真北からの方位角・度）、" +
                "平面直角／UTM なら gridDistance（平面距離）・directionAngle12／21（方向角＝座標の 2 点を結ぶ弦の向き・X 軸から右回り）・geodesicDirectionAngle12／21" +
                "（測地線の向きの方向角＝国土地理院の「距離と方向角の計算」の値）・scaleFactor1／2（縮尺係数）・meridianConvergence1／2" +
                "（子午線収差角・国土地理院と同じ向き）。" +
                "height_kind を付けると slopeDistance（3 次元の距離）。高さの基準が分からなければ利用者に聞く（推測しない）。" +
                "結果を返すだけ・無料（1 点ずつの計算の枠・合わせて 1 日 64 回で 1 回。ライセンス・試用なら無制限）。",
                Schema(new JsonObject
                {
                    ["operation"] = new JsonObject
                    {
                        ["type"] = "string", ["enum"] = new JsonArray { "distance", "bearing", "destination" },
                    },
                    ["point1"] = PointSchema("点1（destination では起点）"),
                    ["point2"] = PointSchema("点2（distance・bearing のとき）"),
                    ["crs"] = Str("点1（と点2）の座標系。" + crs),
                    ["crs2"] = Str("点2 の座標系（点1 と違うときだけ）。" + crs),
                    ["axis"] = new JsonObject
                    {
                        ["type"] = "string", ["enum"] = new JsonArray { "xy", "yx" },
                        ["description"] = "値の並び（既定 xy＝値1 が緯度・X・北。yx なら逆）",
                    },
                    ["height_kind"] = new JsonObject
                    {
                        ["type"] = "string", ["enum"] = new JsonArray { "ellipsoidal", "TP" },
                        ["description"] = "点の高さの基準（3 次元の距離を出すときだけ）",
                    },
                    ["distance"] = Num("destination の距離（m）"),
                    ["azimuth"] = Num("destination の角（度）。grid=false なら真北からの方位角、grid=true なら方向角"),
                    ["grid"] = Bool("destination を平面上（方向角と平面距離）で求める（平面直角・UTM のとき）"),
                    ["dms"] = Bool("角を度分秒の文字列でも返す"),
                    ["pairs"] = BatchSchema("複数の 2 点の組をまとめて計算するとき（distance・bearing・1 回 64 組まで）: " +
                        "[[点1, 点2], …]（点は [値1, 値2] か [値1, 値2, 高さ]）。" +
                        "組ごとに crs などを変えるなら {\"point1\":…, \"point2\":…, \"crs\":…} も書ける。point1／point2 の代わりに使う。" +
                        "結果は items に pairs の順で、1 組が誤りでもほかの組は返す。無料の回数は組ごとに 1 回"),
                }, ["operation", "crs"]), Annotations(true, false, true)),
            Tool("ugc_convert", "ファイル変換",
                "ファイル（パターン可・形式の混在可）を別の形式・座標系に変換して書き出す。**有料**（ライセンス・試用キーが要る。無ければ status=license_required）。" +
                "足りない情報があるファイルは書かずに missing_parameters を返すので、利用者に聞いて from・in_acrs で渡し直す（推測しない）。" +
                "既にある出力は上書きしない（overwrite は利用者が明示したときだけ）。dry_run=true なら何も書かずに予定だけ返す（無料）。ファイルの中身は返さない。" +
                "多数のファイルを 1 つのファイルにまとめるときは merge（まとめて書くファイル。kml・kmz・geojson・gpx・dxf・sima。out とは一緒に使えない。to は省略可＝merge の拡張子）。",
            Schema(new JsonObject
            {
                ["inputs"] = inputs.DeepClone(),
                ["to"] = Str("出力形式（例 csv・sima・dxf・geojson・kml・shapefile・gpkg。一覧は ugc_list の what=formats）"),
                ["crs"] = StrOrList("出力の座標系（CSV などは複数可・1 つ目が書き出しの座標系）。" + crs),
                ["out"] = Str("出力フォルダ（省略時は入力と同じフォルダ）。許可フォルダの中だけ"),
                ["merge"] = Str("変換できた全部のファイルを 1 つにまとめて書くファイル（kml・kmz・geojson・gpx・dxf・sima）。許可フォルダの中だけ。out とは一緒に使えない"),
                ["from"] = Str("入力の座標系（足りないときだけ。利用者が答えた値）。" + crs),
                ["in_acrs"] = Str("入力に共通の補足ファイル .acrs のパス"),
                ["pos2jgd"] = Str("jgd2024d・jgd2024bd（定常時補正）に使う POS2JGD の版（例 202607。auto か省略＝自動）。" +
                    "自動は 入力の .acrs の記録（epoch.pos2jgd）→ 観測日（epoch.survey_date）→ 今日 の順。" +
                    "利用者が版を言ったときだけ渡す（推測しない）。使った版は files[].pos2jgd と出力の .acrs の epoch.pos2jgd に残る"),
                ["out_acrs"] = Str("出力の座標系を取る補足ファイル .acrs のパス（crs が無いとき）"),
                ["write_out_acrs"] = Bool("出力の補足ファイル .acrs を書くか（既定 true）"),
                ["overwrite"] = Bool("既にある出力を上書きする（既定 false。利用者が明示したときだけ true）"),
                ["dry_run"] = Bool("何も書かずに判定と出力名だけ返す（既定 false・無料）"),
            }, ["inputs"]), Annotations(false, true, false)),
            Tool("ugc_acrs_show", "補足ファイルを見る",
                "入力ファイルの隣の補足ファイル .acrs（座標系・軸・高さ・文字コード）を読む。読むだけ・無料。",
                Schema(new JsonObject { ["file"] = Str("入力ファイルか .acrs のパス") }, ["file"]),
                Annotations(true, false, true)),
            Tool("ugc_acrs_set", "補足ファイルを書く",
                "入力ファイルの隣に補足ファイル <ファイル名>.acrs を書く。**利用者が座標系などを答え、書くことを明示したときだけ使う**（推測で書かない）。既にあれば overwrite が要る。無料。",
                Schema(new JsonObject
                {
                    ["file"] = Str("入力ファイルのパス"),
                    ["crs"] = Str("座標系（auto は不可）。" + crs),
                    ["axis"] = new JsonObject
                    {
                        ["type"] = "string", ["enum"] = new JsonArray { "north,east", "east,north", "lat,lon", "lon,lat" },
                    },
                    ["height"] = new JsonObject
                    {
                        ["type"] = "string", ["enum"] = new JsonArray { "ellipsoidal", "TP", "none" },
                    },
                    ["geoid"] = new JsonObject
                    {
                        ["type"] = "string", ["enum"] = new JsonArray { "2011", "2024" },
                    },
                    ["encoding"] = Str("文字コード（例 Shift_JIS・UTF-8）"),
                    ["overwrite"] = Bool("既にある .acrs を書き換える（既定 false）"),
                }, ["file", "crs"]), Annotations(false, true, true)),
            Tool("ugc_acrs_audit", "補足ファイルの一括点検",
                "ファイル（パターン可）ごとに、変換に足りない情報（ugc_check と同じ判定）" +
                "・ファイル本体の座標系宣言と .acrs の食い違い・.acrs の値の誤り（系番号の範囲など）を返す。" +
                "status は ok・missing_parameters・invalid_input（食い違い conflicts・値の誤り invalid）・failed。" +
                "suggest=true なら同じフォルダの .acrs・.prj から候補（suggestions）を返す（候補は推測なので、利用者に確かめてから使う）。" +
                "report に .json か .csv のパスを渡すと全件をファイルに書く（ugc_acrs_apply にはその .json を渡す）。" +
                "標準の応答は 1 回 20 件（summary は全件の数）。続きがあれば nextCursor が付く（ugc_next に渡す）。読むだけ・無料。",
                Schema(new JsonObject
                {
                    ["inputs"] = inputs.DeepClone(),
                    ["report"] = Str("全件を書くファイル（.json か .csv）。許可フォルダの中だけ"),
                    ["suggest"] = Bool("候補（同じフォルダの .acrs・.prj）を返す"),
                    ["offset"] = Offset("files の何件目から返すか"),
                    ["limit"] = PageLimit(),
                }, ["inputs"]), Annotations(false, false, false)),
            Tool("ugc_acrs_apply", "補足ファイルの一括適用",
                "ugc_acrs_audit の report（.json）と回答（answers の .json）から、回答した項目だけ .acrs に書く。**利用者が座標系などを答え、書くことを明示したときだけ使う**（推測で書かない）。" +
                "回答の形: { \"default\": { \"crs\": \"jgd2011:jp:9\" }, " +
                "\"files\": [ { \"file\": \"…\", \"crs\": \"…\", \"axis.order\": \"north,east\", " +
                "\"height.datum\": \"TP\", \"height.geoid\": \"2011\", \"encoding\": \"Shift_JIS\" } ] }" +
                "（default は missing_parameters のファイルだけに当てる）。" +
                "書く前に .acrs.bak に控える。audit のあとでファイルや .acrs が変わった件は書かない。dry_run=true で差分だけ。無料。",
                Schema(new JsonObject
                {
                    ["audit"] = Str("ugc_acrs_audit の report の .json"),
                    ["answers"] = Str("回答の .json"),
                    ["dry_run"] = Bool("書かずに差分だけ返す"),
                }, ["audit", "answers"]), Annotations(false, true, false)),
            Tool("ugc_geometry", "面積・周長・長さ",
                "ファイルの図形（面・穴・線）の面積（operation=area）・周長（perimeter）・線の長さ（length）を返す（2 点の距離は ugc_measure）。" +
                "読み込んだ図形をそのまま使い、点の並びは推測しない（点だけのファイルは missing_parameters）。" +
                "method=plane（既定）は平面直角座標の座標面積（平面直角でなければその場所の系に変換）、geodesic は楕円体面上。" +
                "SIMA の区画は面として扱い、「名前(穴n)」は穴として引く。" +
                "自己交差・3 点未満・穴が外周の外は invalid_input（どの図形か invalid に）。per_feature=true で図形ごとの値（1 回 20 件。合計は全図形の値。続きがあれば nextCursor が付く＝ugc_next に渡す）。" +
                "**有料**" +
                "（ファイルを扱う計算なのでライセンス・試用が要る。無ければ status=license_required）。",
                Schema(new JsonObject
                {
                    ["operation"] = new JsonObject
                    {
                        ["type"] = "string", ["enum"] = new JsonArray { "area", "perimeter", "length" },
                    },
                    ["file"] = Str("入力ファイル（1 つ）。許可フォルダの中だけ"),
                    ["method"] = new JsonObject
                    {
                        ["type"] = "string", ["enum"] = new JsonArray { "plane", "geodesic" },
                        ["description"] = "plane＝座標面積（既定）・geodesic＝楕円体面上",
                    },
                    ["per_feature"] = Bool("図形ごとの値も返す"),
                    ["from"] = Str("入力の座標系（足りないときだけ。利用者が答えた値）。" + crs),
                    ["out"] = Str("全件を書くファイル（.csv か .json）"),
                    ["offset"] = Offset("per_feature の図形の何件目から返すか"),
                    ["limit"] = PageLimit(),
                }, ["operation", "file"]), Annotations(false, false, false)),
            Tool("ugc_diff", "座標差分・変位量",
                "2 つのファイルの同じ点の座標の差（測り直し・成果の比較）。地震による地殻変動の補正量は ugc_quake。" +
                "旧と新の 2 ファイルの点を点名で対応付け、比べる座標系に変換してから " +
                "ΔX・ΔY・ΔH・水平変位量、新だけ（added）・旧だけ（removed）の点、threshold を超えた点を返す。" +
                "key は点名で対応付けるなら name（SIMA・GeoJSON などの点名。利用者が特に言わなければ name）、CSV の列名・属性名でもよい（SIMA の点番号は 点番号）。" +
                "点名の重複は invalid_input。" +
                "元期が違えば warnings（元期の補正はしない）。as_is=true は変換せずに座標の値のまま比べる（同じ系・帯のときだけ。" +
                "地震時〔jgd2024b〕と定常時〔jgd2024d〕の補正で変換した 2 つの差など、測地系・元期の違いを差として見たいとき。省略時は旧の座標系に変換し直すので、その違いは打ち消される）。" +
                "応答は集計（全点の数）と 1 回 20 点。続きがあれば nextCursor が付く（ugc_next に渡す）。全件をファイルにするなら out（.csv か .json）。" +
                "**有料**（ライセンス・試用が要る）。",
                Schema(new JsonObject
                {
                    ["old"] = Str("旧のファイル"),
                    ["new"] = Str("新のファイル"),
                    ["key"] = Str("点名の取り方（name か列名・属性名）"),
                    ["crs"] = Str("比べる座標系（省略時は旧の座標系）。" + crs),
                    ["as_is"] = Bool("座標の値のまま比べる（変換しない。crs とは一緒に使えない）"),
                    ["threshold"] = Num("しきい値（m）。水平変位量がこれを超えた点を exceeded にする"),
                    ["from"] = Str("入力の座標系（両方に足りないときだけ）。" + crs),
                    ["out"] = Str("全件を書くファイル（.csv か .json）"),
                    ["offset"] = Offset("points の何点目から返すか"),
                    ["limit"] = PageLimit(),
                }, ["old", "new", "key"]), Annotations(false, false, false)),
            Tool("ugc_inspect", "地点のまとめ",
                "1 地点について、平面直角の系（jp:auto）と X・Y、UTM 帯、ジオイド高（2011・2024）、その地点にかかる地震時の補正の一覧と件数、今期座標の補正（jgd2024c・jgd2024d）をまとめて返す。" +
                "「この地点について」「この現場は何系・ジオイドは・地震で動いた？」のように全体を聞かれたとき。1 つだけ聞かれたら ugc_geoid・ugc_quake を使う。" +
                "座標を別の座標系に直すだけなら ugc_point。無料（1 点ずつの計算の枠・合わせて 1 日 64 回で 1 回）。file（点のファイル）は有料で、out に CSV を書く。",
                Schema(SpotProps(new JsonObject()), ["from"]), Annotations(true, false, true)),
            Tool("ugc_geoid", "ジオイド高",
                "operation=at（既定）: 1 地点のジオイド高（日本のジオイド2011・ジオイド2024日本とその周辺）と差。標高と楕円体高の差（ジオイド高）を聞かれたとき。範囲外は null。" +
                "operation=max: ジオイドの新旧差（2024 − 2011）の全国の最大・最小の地点と値（両方に値のある格子点。地点・file は要らない・数えない）。" +
                "座標を変換して標高も出したいなら ugc_point（height を付ける）。" +
                "at は無料（1 点ずつの計算の枠で 1 回）。file は有料。",
                Schema(SpotProps(new JsonObject
                {
                    ["operation"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray { "at", "max" },
                        ["description"] = "at＝1 地点（既定）・max＝新旧差の全国の最大・最小",
                    },
                    ["points"] = BatchSchema("at で複数の地点をまとめて調べるとき（1 回 64 点まで）: " +
                        "[[値1, 値2], …]（点ごとに from を変えるなら {\"value1\":…, \"value2\":…, \"from\":…}）。value1／value2 の代わり。" +
                        "結果は items に順に。無料の回数は点ごとに 1 回"),
                }), []), Annotations(true, false, true)),
            Tool("ugc_quake", "地震時の補正（地殻変動）",
                "地震による地殻変動の補正（JGD2011 の地震時補正 PatchJGD 8 件・jgd2024b 5 件）を調べる。" +
                "operation: list＝地震の一覧（ID・名前・時期。数えない）、at＝1 地点の補正量（event なしならその地点にかかる補正の全部と件数・合計・今期座標の補正。1 点ずつの計算の枠で 1 回）、" +
                "max＝その地震の最大変動地点（同梱データを作るときに計算した値。数えない。event=jgd2024c〔セミ・ダイナミック〕・jgd2024d〔定常時・POS2JGD〕なら今期座標の補正の全国最大＝水平と上下・データの版）、" +
                "map＝その地震のヒートマップ画像（同梱の画像を image で返す。数えない）。" +
                "**event には必ず list で確かめた ID（jgd2011:7・jgd2024b:1 など）を使う**" +
                "（同じ名前の地震がある: 能登半島地震 2007・2024、熊本地震 2016・2026）。名前があいまいなら status=missing_parameters と candidates を返すので、利用者にどれか聞く。" +
                "補正量は北・東（m）・水平の大きさ・向き（上下は無い）。" +
                "excluded（対象外の区域＝断層近傍などで国土地理院が補正パラメータを作っていない所）の地震は、補正量 0 ではない。利用者に「0」と伝えず、改定された基準点からの測量が要ることを伝える。" +
                "file（点のファイル・at だけ）は有料で、out に CSV を書く。",
                Schema(SpotProps(new JsonObject
                {
                    ["operation"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray { "list", "at", "max", "map" },
                    },
                    ["event"] = Str("地震の ID（ugc_quake の list で確かめる。例 jgd2011:7・jgd2024b:1）。at では省略すると全部。max では今期座標の補正 jgd2024c・jgd2024d も可"),
                    ["events"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["minItems"] = 1,
                        ["maxItems"] = BatchLimit,
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "max で複数の地震（今期座標の補正 jgd2024c・jgd2024d も可）の最大をまとめて返すとき: " +
                            "[\"jgd2011:7\", \"jgd2024b:1\", …]（list で確かめた ID）。event の代わり。結果は items に順に",
                    },
                    ["points"] = BatchSchema("at で複数の地点をまとめて調べるとき（1 回 64 点まで）: " +
                        "[[値1, 値2], …]（点ごとに from・event を変えるなら {\"value1\":…, \"value2\":…, \"event\":…}）。value1／value2 の代わり。" +
                        "結果は items に順に。無料の回数は点ごとに 1 回"),
                }), ["operation"]), Annotations(true, false, true)),
            Tool("ugc_open", "画面で見る",
                "ugc のコマンドの結果を、利用者の PC の UwGCnv の画面で開く（ugc … -open と同じ）。**利用者が画面（地図・ファイル変換の窓）で見たいと言ったときだけ使う**（勝手に窓を開かない）。" +
                "command: check（ファイル変換の窓に読み込み・足りない情報は追加情報の窓。複数なら一覧の窓）・acrs_show・acrs_audit（一覧の窓）・convert（書き出さずに入力と予定を表示）・point（画面が計算・1 日の回数を数えない）・measure・geometry・diff（地図に表示）・info・geoid・inspect・quake_at（地点を変換タブと地図に）・quake_max（最大変動地点を地図に）・quake_map・quake_list（情報タブのヒートマップ）。" +
                "args はそのコマンドの ugc の引数（文字列の配列。例 [\"a.dxf\", \"--from\", \"jgd2011:jp:9\"]）。ファイルは許可フォルダの中だけ。この道ではファイルを書かない（--out・--report は使えない）。画面が見つからなければ opened=false。",
                Schema(new JsonObject
                {
                    ["command"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray
                        {
                            "check", "acrs_show", "acrs_audit", "convert", "point", "measure", "geometry", "diff",
                            "info", "geoid", "inspect", "quake_list", "quake_at", "quake_max", "quake_map",
                        },
                    },
                    ["args"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "コマンドの引数（ugc と同じ）",
                    },
                }, ["command"]), Annotations(true, false, true)),
            Tool(NextTool, "続きを取る",
                "前の応答の nextCursor を渡すと、その続きを返す（返す件数に上限のある ugc_acrs_audit・ugc_geometry の per_feature・ugc_diff 共通）。応答の形は元のツールと同じ。" +
                "使うとき: 応答に nextCursor があり、続きが要るとき。nextCursor が無くなれば最後まで取り終わっている。" +
                "使わないとき: 最初の 1 回（元のツールを呼ぶ）・条件を変えたいとき（元のツールを呼び直す）。" +
                "続きでは report・out のファイルは書かない。元のツールと同じ計算をもう一度行うので、有料のツールの続きにはライセンスが要る。",
                Schema(new JsonObject { ["cursor"] = Str("前の応答の nextCursor（そのまま渡す）") }, ["cursor"]), Annotations(true, false, true)),
        ];
        // Wraps the built nodes in one array, which becomes their parent. From here each tool
        // object belongs to this array and can't be added to another container without a copy.
        var arr = new JsonArray(tools);
        // When the licence lacks the geoid capability, that tool is removed from the list instead
        // of being left out of `tools`. The other definitions and their order are unchanged. The
        // check reads `Capabilities.Geoid` on every call, so a change in the capability shows up
        // the next time the list is built.
        if (!IxbeVoDesktop.Capabilities.Geoid)
        {
            // Matches entries by their `"name"` property. The `?.` operators turn a missing node
            // or a missing name into null, so such an entry never matches and is kept. `ToList()`
            // copies the matches before any removal, because removing from the `JsonArray` while
            // `Where` is still enumerating it would break the enumeration. If a `"name"` value
            // were not a string, `GetValue<string>` would throw.
            foreach (var node in arr.Where(t => t?["name"]?.GetValue<string>() == "ugc_geoid").ToList())
                arr.Remove(node);
        }
        // Returns the finished array: every tool in declaration order, or the same list without
        // `ugc_geoid` when the capability is off.
        return arr;
    }
}

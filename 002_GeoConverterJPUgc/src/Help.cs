/*
 * Holds the fixed help texts that the ugc command prints, as compile-time strings, and picks one
 * by command name. Main is the general usage page. For maps one command word to its own help page
 * and falls back to Main for any other word. No state is shared and no call order is needed: every
 * text is a constant or literal, so each call only selects a string and never builds one.
 */
namespace GeoConverterJP.Ugc;

/// <summary>
/// `ugc`・`ugc &lt;コマンド&gt; --help` が出す文。
/// </summary>
internal static class Help
{
    /// <summary>
    /// Because this is a raw string literal, the compiler removes the indentation of the closing
    /// quotes from every line. It also drops the line breaks right after the opening quotes and
    /// right before the closing ones. Each content line must therefore be indented at least as far
    /// as the closing quotes, or the file will not compile. Being const, the text is fixed at build
    /// time. For's discard arm returns it for null and for any word that does not match exactly,
    /// since matching is case-sensitive: "Convert" gets this page, not the convert page.
    /// </summary>
    public const string Main =
        """
        ugc — UwGCnv のコマンドライン（座標変換・ファイル変換）

        使い方:
          ugc convert "<パターン>"… --to <形式> [--out <フォルダ>] --crs <座標系> [オプション]
          ugc "<パターン>"… <形式> <出力フォルダ> --crs <座標系> [オプション]     （短縮形）
          ugc point <値1> <値2> [<高さ>] --from <座標系> --to <座標系>[,<座標系>…] [--pos2jgd <版>] [--date <観測日>]
          ugc check "<パターン>"… [--from <座標系>] [--in-acrs <ファイル>]
          ugc list formats | crs [--format <形式>]
          ugc acrs show <ファイル>
          ugc acrs set <ファイル> --crs <座標系> [--axis …] [--height …] [--geoid …] [--encoding …]
          ugc acrs audit "<パターン>"… [--report <file.json|csv>] [--suggest]
          ugc acrs apply <audit の結果.json> --answers <answers.json> [--dry-run]
          ugc measure distance|bearing <点1> <点2> --crs <座標系> [--crs2 …] [--height ellipsoidal|TP] [--dms]
          ugc measure destination <点> --distance <m> --azimuth <度> --crs <座標系> [--grid]
          ugc geometry area|perimeter|length "<ファイル>"… [--method plane|geodesic] [--per-feature] [--out <file>]
          ugc diff <旧> <新> --key <点名の列|name> [--crs <座標系> | --as-is] [--threshold <m>] [--out <file>]
          ugc geoid <値1> <値2> --from <座標系>                       （地点のジオイド高 2011・2024）
          ugc quake list ／ quake at <値1> <値2> --from <座標系> [--event <地震>]
          ugc quake max --event <地震> ／ quake map --event <地震> [--out <file.png>]
          ugc inspect <値1> <値2> --from <座標系>                     （地点のまとめ: 系・UTM 帯・ジオイド・地震補正）
          ugc info
          ugc mcp --allow <フォルダ> [--allow <フォルダ>…]     （AI から使う MCP サーバー。stdio）
          ugc -open [<コマンド>…] ／ ugc <コマンド>… -open      （結果を UwGCnv の画面で見る。ugc open --help）
          ugc <コマンド> --help ／ ugc --version

        例:
          ugc convert "data/*.dxf" --to csv --out "out" --crs jgd2011:jp:9
          ugc "data/**/*.sim" geojson "out" --crs wgs84
          ugc point 35.681236 139.767125 40.0 --from jgd2011 --to jgd2024,jgd2011:jp:9
          ugc check "data/*.csv"

        座標系の書き方: <測地系>:<区分>（例 jgd2011:jp:9・jgd2024:geographic・tokyo:jp:auto・jgd2011:utm:54・epsg:6677）
          測地系 wgs84・jgd2024・jgd2024b・jgd2024c・jgd2024d・jgd2024bc・jgd2024bd・jgd2011・jgd2000・tokyo
          区分   geographic（geo）・jp:1〜19（jp9）・jp:auto・utm:51〜56（utm54）・utm:auto
          一覧は ugc list crs
          jgd2024d・jgd2024bd の定常時補正（POS2JGD）の版: --pos2jgd 202607 か jgd2024d@202607（系も書くなら jgd2024d@202607:jp:9）。
          省略時は 入力の .acrs の記録 → 観測日 → 今日 の版。同梱の版の一覧は ugc info

        パターンは必ず引用符で囲んでください（ugc 自身が展開します。使える記号は * ? **）。
        無料（1 点ずつの計算）: point・measure・geoid・quake at・inspect（1 地点）。合わせて 1 日 64 回まで（日本時間 0 時に戻る。ライセンス・試用なら無制限）
        無料（数えない）: check・list・info・acrs（show・set・audit・apply）・quake list／max／map・convert --dry-run・-open
        ライセンス（試用を含む）が要るもの（ファイルを扱う計算）: convert の書き出し・geometry・diff・geoid／quake at／inspect の --file
        終了コード: 0 全部成功・1 失敗・2 使い方の誤り・3 足りない情報があった・4 ライセンスが要る・5 成功と失敗が混在
        """;

    /// <summary>指定したコマンドの文。知らないコマンドには全体の文を返します。</summary>
    public static string For(string command) => command switch
    {
        "convert" =>
            """
            ugc convert "<パターン>"… --to <形式> [--out <フォルダ>] --crs <座標系>[,<座標系>…] [オプション]
            ugc "<パターン>"… <形式> <出力フォルダ> [オプション]     （短縮形: 最後の 2 つが形式と出力フォルダ）

              --to <形式>           出力形式（ugc list formats）
              --out <フォルダ>      出力先（省略時は入力と同じフォルダ）
              --crs <座標系>        出力の座標系。CSV などは , で複数（1 つ目が書き出しの座標系）
              --from <座標系>       入力の座標系（足りないときだけ使う。隣の .acrs・--in-acrs より優先）
              --in-acrs <ファイル>  入力に共通の補足ファイル（隣の .acrs より優先）
              --out-acrs <ファイル> 出力の座標系を補足ファイルから取る（--crs が無いとき）
              --no-out-acrs         出力の補足ファイル .acrs を書かない
              --merge <ファイル>    変換できた全部のファイルを 1 つにまとめて書く（kml・kmz・geojson・gpx・dxf・sima。--out とは一緒に使えない。--to は省略可）
              --overwrite           既にある出力を上書きする（既定は書かずに飛ばす）
              --dry-run             判定だけして書かない（ライセンス不要）
              --json                結果を JSON で出す
              --log <ファイル>      記録を残す（.csv か .json）
              --jobs <N>            同時に変換する数（既定 1）
              --pos2jgd <版>        jgd2024d・jgd2024bd の定常時補正（POS2JGD）の版（例 202607。auto か省略＝入力の .acrs の記録 → 観測日 → 今日）。
                                    --crs jgd2024d@202607:jp:9 と書いても同じ。同梱の版は ugc info

            足りない情報（座標系・軸・高さなど）は推測しません。取る順は 隣の <ファイル名>.acrs → --in-acrs → 引数（後ほど優先）。
            足りないファイルは飛ばし、最後に一覧を出します（終了コード 3）。入力側の .acrs は書きません（ugc acrs set で書く）。
            SIMA は Shift_JIS で書きます（UTF-8 にするなら --out-acrs の encoding を UTF-8 に）。
            出力名は書き始める前にすべて決め、同じ実行の中では重ならないようにします:
              同じ名前になる入力は元の拡張子を残し（a.csv・a.shp → a_csv.dxf・a_shp.dxf）、
              フォルダ違いの同じ名前はフォルダ名を前に付けます（x/a.sim・y/a.sim → x_a_sim.csv・y_a_sim.csv）。
              それでも重なれば通し番号を付け、なお重なるときは何も書かずに止めます（終了コード 2）。
              前の実行で作ったファイルがあれば書かずに飛ばします（--overwrite で上書き）。
            パターンの ** はフォルダへのリンクをたどりません。C:/ のようにドライブを書くと、ドライブの一番上から探します。
            """,
        "point" =>
            """
            ugc point <値1> <値2> [<高さ>] --from <座標系> --to <座標系>[,<座標系>…] [--height ellipsoidal|TP] [--pos2jgd <版>] [--date <観測日>] [--json]

              値は 地理座標なら「緯度 経度」（十進の度）、平面直角なら「X（北）Y（東）」、UTM なら「北 東」（m）。
              高さは既定で楕円体高。--height TP で標高として受けます。
              結果ごとに、入力の点からの移動量（水平の m・向き。--json では movement）を出します。
              結果は画面（標準出力）にだけ出します。補正（JGD2024 系を含む）・ジオイド込みで無料です（1 点ずつの計算の枠・合わせて 1 日 64 回で 1 回）。
              --pos2jgd <版>   jgd2024d・jgd2024bd の定常時補正（POS2JGD）の版（例 202607）。jgd2024d@202607・jgd2024d@202607:jp:9 と書いても同じ
              --date <観測日>  版を観測日（YYYY-MM-DD）で選ぶ（--pos2jgd が無いとき）。省略時は今日の版
              版の間の期間・同梱の期間の外の日は、使った版と注意を出します。同梱の版の一覧は ugc info

            例:
              ugc point 35.681236 139.767125 40.0 --from jgd2011 --to jgd2024,jgd2011:jp:9
              ugc point -35362.1 -5998.4 --from tokyo:jp:9 --to jgd2011:jp:9
              ugc point 35.681236 139.767125 --from jgd2024 --to jgd2024d@202607:jp:9
              ugc point 35.681236 139.767125 --from jgd2024 --to jgd2024d --date 2026-08-01
            """,
        "check" =>
            """
            ugc check "<パターン>"… [--from <座標系>] [--in-acrs <ファイル>] [--json] [--log <ファイル>]

              変換せずに、読めるか・足りない情報が無いかだけを確かめます（ライセンス不要）。
              足りない情報は missing に .acrs の項目名（crs.datum・crs.zone・axis.order・height.datum・encoding など）で出します。
            """,
        "measure" =>
            """
            ugc measure distance <点1> <点2> --crs <座標系> [--crs2 <座標系>] [--axis xy|yx] [--height ellipsoidal|TP] [--dms]
            ugc measure bearing  <点1> <点2> --crs <座標系> [--crs2 <座標系>] [--axis xy|yx] [--dms]
            ugc measure destination <点> --distance <m> --azimuth <度> --crs <座標系> [--grid] [--dms]

              点は「値1,値2」か「値1,値2,高さ」（並びは ugc point と同じ: 地理＝緯度,経度・平面直角＝X（北）,Y（東）・UTM＝北,東。--axis yx で逆）。
              distance: 楕円体面上の距離（測地線長・GRS80／東京は Bessel）・方位角（真北から右回り）。平面直角・UTM なら
                        平面距離・方向角（X 軸＝北から右回り）・縮尺係数・子午線収差角（国土地理院と同じ向き。方向角 ≒ 方位角 ＋ 子午線収差角）も。
                        --height を付けると 3 次元の距離（標高 TP ならジオイドで楕円体高に直す）。高さを書いて --height が無ければ聞き返す（終了コード 3）。
              bearing:  角だけ。destination: 起点から方位角と測地線長で終点（--grid なら方向角と平面距離で）。
              無料（1 点ずつの計算の枠・合わせて 1 日 64 回で 1 回。ライセンス・試用なら無制限）。

            例:
              ugc measure distance 35.681236,139.767125 34.702485,135.495951 --crs jgd2011 --dms
              ugc measure distance -35363.2377,-5992.9196 -34000,-4000 --crs jgd2011:jp:9
              ugc measure destination -35363.2377,-5992.9196 --distance 100 --azimuth 45 --grid --crs jgd2011:jp:9
            """,
        "geometry" =>
            """
            ugc geometry area|perimeter|length "<ファイル>"… [--method plane|geodesic] [--per-feature] [--out <file.csv|json>] [--from <座標系>]

              読み込んだ図形（面・穴・線）をそのまま使います。点の並びは推測しません（点だけのファイルは終了コード 3）。
              area: 面ごとに外周から穴を引いた面積。plane（既定）＝平面直角座標の座標面積（平面直角でなければその場所の系に変換）、geodesic＝楕円体面上。
              perimeter: 外周＋穴の周の長さ。length: 線の長さ（SIMA の区画は面として扱い、周長を返します）。
              SIMA の「名前(穴n)」の区画は、同じ名前の区画の穴として引きます。自己交差・3 点未満・穴が外周の外は誤り（終了コード 1）。
              ファイルを扱う計算なので、ライセンス（試用を含む）が要ります。
            """,
        "diff" =>
            """
            ugc diff <旧> <新> --key <点名の列|name> [--crs <比べる座標系> | --as-is] [--threshold <m>] [--out <file.csv|json>] [--from <座標系>]

              点名で対応付け、比べる座標系（省略時は旧の座標系）に変換してから ΔX・ΔY・ΔH・水平変位量を出します。
              --as-is は変換せずに座標の値のまま比べます（同じ系・帯のときだけ。地震時〔jgd2024b〕と定常時〔jgd2024d〕で変換した 2 つの差を見るときなど）。
              --key name は点名（SIMA は点名、無ければ点番号）。CSV は列名、Shapefile・GeoJSON は属性名、SIMA の点番号は「点番号」。
              点名の重複は誤り（終了コード 1）。元期（測地成果）が違えば注意を出します（元期の補正はしません）。
              画面には集計と 20 点まで。全件は --out。ライセンス（試用を含む）が要ります。
            """,
        "geoid" =>
            """
            ugc geoid <値1> <値2> --from <座標系> [--json]
            ugc geoid --file <点のファイル> [--from <座標系>] [--out <file.csv>]     （多数点・ライセンスが要る）
            ugc geoid max [--json]       ジオイドの新旧差（2024 − 2011）の全国の最大・最小（数えない）

              地点のジオイド高（日本のジオイド2011・ジオイド2024日本とその周辺）と差（2024 − 2011）。範囲外は null。
              点の書き方は ugc point と同じ（地理＝緯度 経度・平面直角＝X（北）Y（東）・UTM＝北 東）。
              1 地点は無料（1 点ずつの計算の枠・合わせて 1 日 64 回で 1 回）。

            例:
              ugc geoid 35.681236 139.767125 --from jgd2011
              ugc geoid -35363.2377 -5992.9196 --from jgd2011:jp:9
              ugc geoid max
            """,
        "quake" =>
            """
            ugc quake list                                           地震の一覧（ID・名前・時期）
            ugc quake at <値1> <値2> --from <座標系> [--event <地震>]   その地点の地震時の補正量（--event なしならかかる補正の全部と件数）
            ugc quake max --event <地震>                             その地震の最大変動地点（同梱データを作るときに計算した値）
            ugc quake max --event jgd2024c|jgd2024d                  今期座標の補正（セミ・ダイナミック・定常時）の全国最大（水平・上下・データの版）
            ugc quake map --event <地震> [--out <file.png>]          その地震のヒートマップ（同梱の画像。-open で画面に）
            ugc quake at --file <点のファイル> [--event <地震>] [--from <座標系>] [--out <file.csv>]   （多数点・ライセンスが要る）

              地震の ID は jgd2011:<番号>（JGD2011 の地震時補正・PatchJGD）・jgd2024b:<番号>（JGD2024 以後）。ugc quake list で確かめる。
              名前でも指定できますが、同じ名前の地震があるので（能登半島地震 2007・2024、熊本地震 2016・2026）、あいまいなら候補を出します（終了コード 3）。
              補正量は北・東（m・GRS80）・水平の大きさ・向き。上下の補正量はこのパラメータにありません。
              at の結果には今期座標の補正（jgd2024c セミ・ダイナミック・jgd2024d 定常時）も別の欄に出します。
              at（1 地点）は無料（1 点ずつの計算の枠で 1 回）。list・max・map は数えません。

            例:
              ugc quake list
              ugc quake at 36.70 137.21 --from jgd2011
              ugc quake at 36.70 137.21 --from jgd2011 --event jgd2024b:1
              ugc quake max --event jgd2011:7
              ugc quake max --event jgd2024d
              ugc quake map --event jgd2024b:1 -open
            """,
        "inspect" =>
            """
            ugc inspect <値1> <値2> --from <座標系> [--json]
            ugc inspect --file <点のファイル> [--from <座標系>] [--out <file.csv>]     （多数点・ライセンスが要る）

              地点のまとめ: 平面直角の系（jp:auto）と X・Y・UTM 帯・ジオイド高・地震時の補正の一覧と件数・今期座標の補正。
              1 地点は無料（1 点ずつの計算の枠で 1 回）。-open で画面（変換タブと地図）に出します。

            例:
              ugc inspect 35.681236 139.767125 --from jgd2011
              ugc inspect -35363.2377 -5992.9196 --from jgd2011:jp:9 -open
            """,
        "list" =>
            """
            ugc list formats            読み書きできる形式
            ugc list crs [--format <形式>]   指定できる座標系（--format でその形式が書ける座標系に絞る）
            """,
        "acrs" =>
            """
            ugc acrs show <ファイル>    補足ファイル .acrs を見る（入力ファイルか .acrs そのものを渡す）
            ugc acrs audit "<パターン>"… [--report <file.json|csv>] [--suggest]
                                        ファイルごとに 足りない情報（ugc check と同じ判定）・本体の宣言と .acrs の食い違い・.acrs の値の誤りを点検
                                        （--report で全件をファイルに・--suggest で同じフォルダの .acrs・.prj から候補。書き込みはしない）
            ugc acrs apply <audit の結果.json> --answers <answers.json> [--dry-run]
                                        回答した項目だけ .acrs に書く（書く前に .acrs.bak に控え。audit のあとで変わったファイルは書かない）
                                        answers.json: { "default": { "crs": "jgd2011:jp:9" }, "files": [ { "file": "…", "crs": "…", "height.datum": "TP" } ] }
            ugc acrs set <ファイル> --crs <座標系> [--axis north,east|east,north|lat,lon|lon,lat]
                         [--height ellipsoidal|TP|none] [--geoid 2011|2024] [--encoding <名>] [--overwrite]
                                        入力ファイルの隣に <ファイル名>.acrs を書く（既にあれば --overwrite が要る）
            """,
        "mcp" =>
            """
            ugc mcp --allow <フォルダ> [--allow <フォルダ>…] [--allow-file <ファイル>] [--max-items N]

              AI（Claude デスクトップ・Claude Code・VS Code など）から使う MCP サーバーとして、標準入出力で動きます。
              ツール: ugc_info・ugc_list・ugc_check・ugc_point（1 回 1 点）・ugc_measure（1 回 1 計算）・ugc_geometry（1 回 1 ファイル）・
                      ugc_convert（有料）・ugc_diff（有料）・ugc_acrs_show・ugc_acrs_set・ugc_acrs_audit・ugc_acrs_apply
              ファイルを読み書きできるのは --allow で渡したフォルダの中だけです（.. やリンクで外へ出るものも断ります）。
              既にあるファイルは上書きしません（overwrite を明示したときだけ）。変換したファイルの中身は AI に渡しません。
              件数の多い結果（ugc_acrs_audit・ugc_geometry の図形ごと・ugc_diff）は 1 回 20 件ずつ返し（引数 limit で 1 万件まで）、
              続きは応答の nextCursor を ugc_next に渡して取ります。結果は覚えておくので、続きは計算し直しません。
              --allow-file <ファイル>  読んでよいフォルダの一覧（1 行 1 フォルダ・# で始まる行は読まない）。起動のたびに読みます。
                             UwGCnv の設定の「MCP」タブが書く物（~/.config/gcvd/ugc-mcp-allow）。今は無いフォルダは飛ばします
              --max-items N  覚えておく件数の上限（既定 1,000,000）。ここまでは続きで全部取れます。超えた分は返しません

            Claude Code への登録の例:
              claude mcp add ugc -- /path/to/ugc mcp --allow "/Users/me/測量データ"
            """,
        "open" =>
            """
            ugc -open                          UwGCnv の画面を起動する
            ugc -open <ファイル>…               ＝ ugc check <ファイル>… -open（ファイル変換の窓に読み込み、足りない情報があれば追加情報の窓を開く）
            ugc <コマンド> … -open             コマンドを実行して、結果を画面で見る（-open は先頭か末尾。--open でも可）

              check・acrs show     ファイル変換の窓に読み込む（足りない情報は追加情報の窓で埋める）。複数ファイルは一覧の窓
              acrs audit           点検の結果を一覧の窓で（行をダブルクリックでファイル変換の窓へ）
              convert              書き出したあと、入力と出力を地図に重ねる（画面では書き出し直さない・有料）
              point                計算せずに入力を変換タブへ渡す（画面が計算する。1 日の回数を数えない）
              measure              2 点と線・終点を地図に（距離・角は ugc の値）
              geometry             面と面積を地図と一覧に
              diff                 変位の矢印を地図と一覧に（有料）
              info・list           情報タブ
              geoid・inspect       地点を変換タブに入れ、地図に印と結果（ジオイド高・地震時の補正の一覧）
              quake at             地点を変換タブに入れ、地図に印と地震時の補正の一覧
              quake max            最大変動地点を地図に
              quake map            情報タブのその地震のヒートマップ
              quake list           情報タブ（地震ごとの補正量）

            --json・--log とは一緒に使えません。acrs set・acrs apply・mcp では使えません（終了コード 2）。
            画面が開いていればその画面に渡し、開いていなければ起動します。画面が見つからなければ終了コード 1。
            ライセンス・1 日の回数で止まったとき（終了コード 4）は画面を開きません。

            例:
              ugc -open "data/a.dxf"
              ugc check "data/*.sim" -open
              ugc point 35.681236 139.767125 --from jgd2011 --to jgd2011:jp:9 -open
              ugc geometry area "画地.sim" --from jgd2011:jp:9 -open
              ugc inspect 36.70 137.21 --from jgd2011 -open
              ugc quake map --event jgd2024b:1 -open

            ugc -open [command…] / ugc command… -open — show the result in the UwGCnv window.
              -open must be the first or the last argument (--open also works). Not with --json / --log.
              ugc -open <file> is ugc check <file> -open. point is not computed by ugc (the window computes it).
            """,
        "info" =>
            """
            ugc info [--json]          版・ライセンスの状態・同梱データの版（名前と年月。--json では data.datasets）
            """,
        _ => Main,
    };
}

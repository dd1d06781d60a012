/*
 * Serves a tool protocol by reading one JSON-RPC message per line from standard input until end of
 * input, and writing each reply through Send. Run parses the command line, builds the
 * allowed-folder list (direct folders plus allow files), configures the sandbox and license, and
 * then loops over input lines. Handle sends each message object to a handler by its method name.
 * Initialize agrees on a protocol version and builds the usage text from the feature flags. The
 * license, the output writer and the item limit are kept in static fields, so Run must set them
 * before any message is handled.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxbeVo.Desktop;

namespace GeoConverterJP.Ugc;

/// <summary>
/// ugc を MCP のサーバーとして動かす。標準入力から 1 行ずつ JSON-RPC 2.0 の要求を読み、標準出力へ応答を書く。
/// </summary>
public static partial class McpServer
{
	/// <summary>
	/// Used when the client asks for no version, or for one that ProtocolVersions does not contain.
	/// </summary>
	private const string FallbackProtocol = "2025-06-18";

	/// <summary>
	/// Sent as the initialize result's instructions. Its figures (64 points per call, 64 free calls
	/// a day, 20 items per page) are written into the text, so changing BatchLimit or the page size
	/// does not change what the assistant is told.
	/// </summary>
	private const string Instructions = "UwGCnv の座標変換（日本の測地系・平面直角座標系・UTM）・ファイル変換・地点の調べもの（ジオイド・地震時の補正）のツールです。\nどのツールを使うか（聞かれたこと → ツール）:\n- 1 点の座標を別の座標系に → ugc_point ／ 多数の点・ファイルを変換して書き出す → ugc_convert（有料。先に ugc_check）\n- 地点のジオイド高（標高と楕円体高の差）だけ → ugc_geoid ／ ジオイドの新旧差（2011→2024）の全国の最大・最小 → ugc_geoid（operation=max）\n- 地震でどれだけ動いたか・その地点にかかる地震の補正 → ugc_quake（operation=at）\n- 地震の一覧・地震の名前から ID → ugc_quake（list）／その地震で一番動いた所 → ugc_quake（max）／その地震の分布の図 → ugc_quake（map）\n- 今期座標の補正（jgd2024c セミ・ダイナミック・jgd2024d 定常時〔POS2JGD〕）の全国の最大 → ugc_quake（max・event=jgd2024c か jgd2024d）\n- 座標を変換して「どれだけ・どちらへ動いたか」→ ugc_point の結果の movement（ugc_measure を別に呼ばない）\n- 「この地点（現場）について」何系・ジオイド・地震をまとめて → ugc_inspect\n- 2 点の距離・方位角・方向角・縮尺係数 → ugc_measure ／ 図形の面積・周長・線の長さ → ugc_geometry\n- 2 つのファイルの同じ点の座標の差（測り直し・成果の比較）→ ugc_diff（有料）\n- ファイルが変換できるか・足りない情報 → ugc_check ／ 多数ファイルの補足ファイル（.acrs）の点検 → ugc_acrs_audit → ugc_acrs_apply\n- 形式・座標系の一覧 → ugc_list ／ 版・ライセンス・許可フォルダ・同梱データの版（data.datasets の name・yearMonth）→ ugc_info ／ 利用者が「画面で見たい」と言ったとき → ugc_open\n速く答えるために:\n- 複数の点の計算は 1 回にまとめてください: ugc_point・ugc_geoid・ugc_quake（at）は points（[[値1, 値2], …]）、ugc_measure（distance・bearing）は pairs（[[点1, 点2], …]）に、1 回 64 点（組）まで。\n  複数の地震の最大は ugc_quake（max）の events（[\"jgd2011:7\", \"jgd2024b:1\", …]）にまとめて。\n  結果は items に順に返ります。1 点が誤りでもほかの点は返ります（items[i].isError）。無料の回数は点（組）ごとに 1 回です。\n- 互いに関係のない計算（別のツール）は、待たずに同時に呼んでかまいません。\n決まり:\n- 座標系・系番号・軸の順序・高さの基準・地震は**推測で埋めないでください**。missing_parameters が返ったら missing の項目を利用者に聞き、\n  from・in_acrs・event で渡し直してください（.acrs を書くのは利用者が頼んだときだけ ugc_acrs_set で）。\n- 地震は名前で決めつけず、**ugc_quake の list で ID（jgd2011:7・jgd2024b:1 など）を確かめて**から使ってください。同じ名前の地震があります（能登半島地震 2007・2024、熊本地震 2016・2026）。\n- 距離・面積・補正量・ジオイド高は AI が自分で計算・記憶から答えず、ツールの値を使ってください。平面直角座標は X＝北・Y＝東、方向角は X 軸（北）から右回りです。\n- 点の値の並び: 地理座標は value1=緯度・value2=経度（度）、平面直角は X・Y（m）、UTM は 北・東（m）。\n- ファイルは許可フォルダの中だけ扱えます（ugc_info の allowedFolders）。ファイルの中身は返しません。既にあるファイルは上書きしません（overwrite を利用者が明示したときだけ）。\n- 無料: 1 点ずつの計算（ugc_point・ugc_measure・ugc_geoid・ugc_quake at・ugc_inspect）は合わせて 1 日 64 回まで。点検・一覧（ugc_check・ugc_list・ugc_info・ugc_acrs_*・ugc_quake list／max／map・ugc_geoid max・dry_run・ugc_open）は数えない。\n  有料（ライセンス・試用）: ファイルを扱う計算（ugc_convert の書き出し・ugc_geometry・ugc_diff・file 引数）はライセンスが要る。\n  license_required が返ったら、応答に quota があれば今日の無料の回数を使い切ったこと（quota の resetAt に戻る）、quota が無ければ有料の機能であること（回数は関係ない）と、UwGCnv の設定の「ライセンス」から登録すれば無制限になることを伝えてください。\n- 座標系の書き方: jgd2011:jp:9（JGD2011 平面直角 9 系）・jgd2024:geographic・tokyo:jp:9・jgd2011:utm:54・wgs84・epsg:6677。一覧は ugc_list（what=crs）。\n  出力の系・帯の番号を利用者が言わなければ jp:auto（地点の市区町村で系を決める）・utm:auto（経度で帯を決める）を使えます（入力の座標系には auto は使えない）。\n- 地震時の補正・ジオイドの結果を伝えるときは attribution（国土地理院の出典）も添えてください。jgd2024c・jgd2024d の値には dataVersion（例 pos2jgd 202610・適用期間）を添えてください。\n- 結果に edgeNote があれば、海上など補正パラメータの範囲の端の点です。値は誤りではありませんが、その旨を利用者に伝えてください。\n- 地震の補正の結果に edge=true（範囲の端・4 隅の一部だけに値）や hole（対象外の区域にかかる参考値）があれば、note の内容を必ず利用者に伝えてください（値が小さめのことがあります）。\n- coverage は in（範囲内）・outside（その地震の補正の格子の外）・excluded（格子の中で補正パラメータが作られていない対象外の区域）。excluded を「補正量 0」と伝えず、改定された基準点からの測量（改測）が要ることを伝えてください。\n- 返す件数に上限のあるツール（ugc_acrs_audit・ugc_geometry の per_feature・ugc_diff）は 1 回 20 件ずつ返します。件数・合計・集計は全件の値です。\n  続きがあるときは応答に nextCursor が付きます。それをそのまま ugc_next に渡すと続きが返ります（nextCursor が無くなれば最後まで取り終わっています）。";

	/// <summary>
	/// Put before Instructions only when the Geoid capability is off.
	/// </summary>
	private const string GeneralNote = "【この版（限定版）について】国土地理院の使用承認が要るデータ（ジオイド・セミ・ダイナミック補正）が入っていません。\nジオイド高（ugc_geoid。ジオイドの新旧差の全国の最大も）は無く、ugc_inspect はジオイドを返しません。標高（height_kind=TP）と楕円体高の換算、jgd2024c・jgd2024bc（今期座標。ugc_quake max の jgd2024c も）も使えません。jgd2024d（定常時）は使えます。\n利用者がこれらを聞いたら、この版では出せないことを伝えてください（AI が記憶や Web から値を答えないでください）。以下の案内のうち ugc_geoid・ジオイドの所は読み飛ばしてください。\n";

	public const int BatchLimit = 64;

	private const string NextTool = "ugc_next";
	private const int DefaultPage = 20;
	private const int MaxPage = 10000;
	private const int RememberedResults = 2;

	/// <summary>使用承認の出典の文。承認の文が無い版では空。</summary>
	private static string ApprovalNote
	{
		get
		{
			string citation = GsiAttribution.ApprovalCitation;
			// With no citation, the instructions get nothing added.
			if (citation == null) return string.Empty;
			return "\n- 出典: ジオイド・今期座標（セミ・ダイナミック補正）は、国土地理院の測量成果を使用しています（" + citation + "）。"
				+ GsiAttribution.PublicSurveyNotice + GsiAttribution.AccuracyNotice + "\n";
		}
	}

	/// <summary>許可フォルダを 1 行に 1 つ書いたファイルを読む。空行・# で始まる行・重複・無いフォルダは飛ばす。</summary>
	internal static System.Collections.Generic.List<string> ReadAllowFile(string path)
	{
		System.Collections.Generic.List<string> folders = new System.Collections.Generic.List<string>();
		// A missing allow file is not an error and adds no folders.
		if (!System.IO.File.Exists(path)) return folders;
		foreach (string line in SolneRel.Core.SmallFile.ReadLines(path, 16 * 1024 * 1024))
		{
			string folder = line.Trim();
			// Duplicates are found by exact string match, so the same folder written with
			// different case or a trailing separator is kept twice.
			if (folder.Length == 0 || folder.StartsWith('#') || folders.Contains(folder)) continue;
			// Warnings go to standard error so they stay off the response stream.
			if (!System.IO.Directory.Exists(folder))
				Console.Error.WriteLine("ugc mcp: 許可フォルダが見つからないので飛ばします: " + folder);
			else
				folders.Add(folder);
		}
		return folders;
	}

	public static int Run(System.Collections.Generic.List<string> args)
	{
		System.Collections.Generic.List<string> allowed = new System.Collections.Generic.List<string>();
		System.Collections.Generic.List<string> allowFiles = new System.Collections.Generic.List<string>();
		for (int i = 0; i < args.Count; ++i)
		{
			// --allow takes every following argument up to the next one that starts with "--". For
			// "--allow A B --max-items 5", A and B are allowed and the item limit becomes 5.
			if (args[i] == "--allow" && i + 1 < args.Count)
			{
				while (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) allowed.Add(args[++i]);
				continue;
			}
			if (args[i] == "--allow-file" && i + 1 < args.Count) { allowFiles.Add(args[++i]); continue; }
			// NumberStyles.None rejects signs and spaces, and values below 1 also fail.
			// "--max-items 0" therefore falls through to the unknown-argument error and exit code
			// 2.
			if (args[i] == "--max-items" &&
				i + 1 < args.Count && int.TryParse(args[i + 1], System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out int n) && n >= 1) { _maxItems = n; i++; continue; }
			if (args[i] is "--help" or "-h") { UgcConsole.Out.WriteLine(Help.For("mcp")); return (int)UgcExit.Ok; }
			Console.Error.WriteLine("ugc mcp: 知らない引数か、値が正しくありません: " + args[i]
				+ "（ugc mcp --allow <フォルダ> [--allow <フォルダ>…] [--allow-file <ファイル>] [--max-items N]）");
			return (int)UgcExit.Usage;
		}
		// Allow files are read after all arguments are parsed, so their position on the command
		// line does not matter. Empty entries are dropped before the sandbox sees them.
		allowFiles.ForEach(f => allowed.AddRange(ReadAllowFile(f)));
		try { UgcSandbox.Configure(allowed.Where(p => p.Length > 0)); }
		catch (UsageException e) { Console.Error.WriteLine("ugc mcp: " + e.Message); return (int)UgcExit.Usage; }
		_license = Program.Init();
		_rpc = UgcConsole.Out;
		// The server still runs with no allowed folders. Only tools that use files are refused.
		if (UgcSandbox.Roots.Count == 0)
			Console.Error.WriteLine("ugc mcp: 許可フォルダがありません。ファイルを使うツールは断ります（--allow <フォルダ>）");

		using System.IO.StreamReader reader = new System.IO.StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
		string line;
		while ((line = reader.ReadLine()) != null)
		{
			// Blank lines are skipped without a reply.
			if (line.Trim().Length == 0) continue;
			JsonNode node;
			try { node = JsonNode.Parse(line); }
			catch (JsonException)
			{
				// A line that cannot be parsed has no readable id, so the error carries a null id
				// and the loop goes on.
				Send(ErrorResponse(null, -32700, "JSON として読めません"));
				continue;
			}
			// Each element of a batch gets its own reply line; the replies are not collected into
			// one array. An empty batch gets no reply.
			if (node is JsonArray batch)
			{
				foreach (JsonNode item in batch) Handle(item as JsonObject);
				continue;
			}
			// A top-level value that is not an object becomes null here and gets the -32600 error.
			Handle(node as JsonObject);
		}
		return (int)UgcExit.Ok;
	}

	private static void Handle(JsonObject msg)
	{
		if (msg == null)
		{
			Send(ErrorResponse(null, -32600, "要求の形が違います"));
			return;
		}
		// Cloned because a JsonNode can belong to only one parent, and the id is attached to the
		// reply object.
		JsonNode id = msg["id"]?.DeepClone();
		string method = msg["method"] is JsonValue mv && mv.TryGetValue(out string m) ? m : null;
		// Messages without a method, such as replies from the client, are ignored.
		if (method == null) return;
		// An id that is missing and an explicit JSON null id both count as a notification, so
		// neither gets a reply.
		bool isNotification = id == null;
		try
		{
			JsonObject result;
			switch (method)
			{
				case "initialize": result = Initialize(msg["params"] as JsonObject); break;
				case "ping": result = new JsonObject(); break;
				case "tools/list": result = new JsonObject { ["tools"] = ToolList() }; break;
				case "tools/call": result = RefreshLicense(msg["params"] as JsonObject); break;
				default:
					// Unknown notifications are dropped without a reply. Unknown requests get
					// -32601.
					if (!method.StartsWith("notifications/", StringComparison.Ordinal))
						throw new RpcException(-32601, "知らないメソッドです: " + method);
					result = null;
					break;
			}
			if (!isNotification && result != null)
				Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result });
		}
		catch (RpcException e)
		{
			if (!isNotification) Send(ErrorResponse(id, e.Code, e.Message));
		}
		catch (Exception e)
		{
			// Any other failure becomes -32603, with the exception type name put before its
			// message.
			if (!isNotification) Send(ErrorResponse(id, -32603, e.GetType().Name + ": " + e.Message));
		}
	}

	private static JsonObject Initialize(JsonObject p)
	{
		string requested = p?["protocolVersion"]?.GetValue<string>();
		// For example, a client that asks for a version not in ProtocolVersions gets
		// FallbackProtocol. The client is not told that its request was refused.
		string version = requested != null && ProtocolVersions.Contains(requested) ? requested : FallbackProtocol;
		// The approval note is always added last and is empty when there is no citation.
		string instructions = (IxbeVoDesktop.Capabilities.Geoid ? Instructions : GeneralNote + Instructions) + ApprovalNote;
		return new JsonObject
		{
			["protocolVersion"] = version,
			["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
			["serverInfo"] = new JsonObject { ["name"] = "ugc", ["title"] = "UwGCnv（ugc）", ["version"] = InfoCommand.Version },
			["instructions"] = instructions
		};
	}
}

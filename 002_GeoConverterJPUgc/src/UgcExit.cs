/*
 * Exit codes returned by the tool's commands and by Run.
 */
namespace GeoConverterJP.Ugc;

public enum UgcExit
{
    Ok = 0,
    Failed = 1,
    Usage = 2,
    Missing = 3,
    License = 4,
    Partial = 5,

    /// <summary>入力が誤りで何も扱えなかった（1 失敗）</summary>
    InputRejected = Failed,
    /// <summary>足りない情報があり、答えが要る（3）</summary>
    ActionRequired = Missing,
    /// <summary>ファイルに足りない情報があり、引数で補う（3）</summary>
    BadArguments = Missing,
}

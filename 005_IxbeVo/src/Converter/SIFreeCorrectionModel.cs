/*
 * Declares a read-only correction model shape (mesh code, DbSec, DlSec, year number) and the
 * Pos2JgdNote enum.
 */
using IxbeVo;
using IxbeVo.Converter;

namespace IxbeVo.Converter
{
    /// <summary>補正モデルの抽象。</summary>
    public interface ICorrectionModel
    {
        string MeshCode { get; }
        double DbSec { get; }
        double DlSec { get; }
        int YearNo { get; }
    }

    /// <summary>
    /// None is the first member and is therefore default(Pos2JgdNote).
    /// </summary>
    public enum Pos2JgdNote { None, Gap, BeforeOldest, AfterNewest }
}

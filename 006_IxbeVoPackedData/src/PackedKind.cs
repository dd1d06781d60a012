/*
 * Kind code stored with each file or section and checked before parsing.
 */
namespace IxbeVo.PackedData;

/// <summary>区画の種別。</summary>
public enum PackedKind : byte
{
    Mesh = 1,
    Grid = 2,
}

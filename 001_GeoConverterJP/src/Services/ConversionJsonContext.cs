using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GeoConverterJP.Services;

/// <summary>
/// System.Text.Json 用の JSON Source Generator コンテキスト
/// IL トリミング / NativeAOT でのリフレクションベースのシリアライズを回避する
/// </summary>
[JsonSerializable(typeof(ConversionSettings))]
[JsonSerializable(typeof(List<SavedConversionData>))]
internal sealed partial class ConversionJsonContext : JsonSerializerContext
{
}

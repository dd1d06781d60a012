namespace GeoConverterJP.Services;

/// <summary>
/// 同梱データの一区画の版（区画名・ID・名称・表示名・年月・詳細・データの版の値）。
/// <see cref="NationalMax.Version"/> が目次の区画から作る。
/// </summary>
public sealed record DataVersion(string Section, string Id, string Name, string Label, string? YearMonth,
    IReadOnlyDictionary<string, string> Details, string Hash);

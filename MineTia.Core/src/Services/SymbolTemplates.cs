/*
 * Turns a named symbol template into a list of SymbolInfo, reading either a CSV embedded in this
 * assembly or text saved in ConfigDb. BundledNames is built once, when the type is first used,
 * from the assembly's resource names. Load checks bundled names first, so a saved template with
 * the same name as a bundled one, in any letter case, is never reached. Parse reads the CSV text,
 * and ToCsv writes it back with 0 in the third column, which Parse skips without reading.
 */
using System.Reflection;

namespace MineTia.Core.Services;

/// <summary>
/// 銘柄テンプレート(銘柄定義の丸ごと読み込み)。
/// <para>
/// 同梱テンプレートは埋め込みリソース(<c>SymbolTemplates/*.csv</c>)。それ以外の名前は
/// <see cref="ConfigDb"/> に保存されたものを引く。
/// </para>
/// </summary>
public static class SymbolTemplates
{
    private const string ResourcePrefix = "MineTia.Core.SymbolTemplates.";

    /// <summary>組込みテンプレート名(埋め込みリソースの列挙から動的に引く)。</summary>
    public static IReadOnlyList<string> BundledNames { get; } =
        Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                        && n.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            .Select(n => n[ResourcePrefix.Length..^4])
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public static bool IsBundled(string name) => BundledNames.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>名前からテンプレートを解決(組込み→DB保存分の順)。未知なら空。</summary>
    public static IReadOnlyList<SymbolInfo> Load(string name, ConfigDb? db = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return Array.Empty<SymbolInfo>();
        if (IsBundled(name))
        {
            // The name matched case-insensitively, so the resource is looked up under its own case.
            var bundled = BundledNames.First(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            using var st = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + bundled + ".csv");
            if (st is null) return Array.Empty<SymbolInfo>();
            using var r = new System.IO.StreamReader(st);
            // The skipped count is discarded here, so a bundled or saved template with bad lines
            // loads its remaining rows with no sign that any were dropped.
            return Parse(r.ReadToEnd(), out _);
        }
        // With no db given, any name that is not bundled resolves to an empty list.
        var saved = db?.LoadSymbolTemplate(name);
        return saved is null ? Array.Empty<SymbolInfo>() : Parse(saved, out _);
    }

    /// <summary>
    /// CSV をパース。行形式は<c>{WireId},{Name},{SecurityType},{Digits}</c>。
    /// 空行は無視。不正行(欠損・Digits欠落/0〜7の範囲外)はスキップして件数を返す。
    /// </summary>
    public static IReadOnlyList<SymbolInfo> Parse(string csv, out int skipped)
    {
        var list = new List<SymbolInfo>();
        skipped = 0;
        // Splitting on '\n' and trimming each line accepts both LF and CRLF text.
        foreach (var raw in csv.Split('\n'))
        {
            var line = raw.Trim().TrimEnd('\r');
            if (line.Length == 0) continue;
            var f = line.Split(',');
            // A row needs at least four fields, a non-blank WireId and Name, and Digits from 0 to
            // 7. Fields beyond the fourth, and the third one, are never read. For example,
            // "1,ABC,0,5" gives WireId "1", Name "ABC" and Digits 5, while "1,ABC,0,8" is counted
            // as skipped.
            if (f.Length < 4 || string.IsNullOrWhiteSpace(f[0]) || string.IsNullOrWhiteSpace(f[1])
                || !int.TryParse(f[3].Trim(), out var digits) || digits < 0 || digits > 7)
            { skipped++; continue; }
            list.Add(new SymbolInfo(f[0].Trim(), f[1].Trim(), digits));
        }
        return list;
    }

    /// <summary>編集UI用に CSV へ整形(改行区切り)。</summary>
    public static string ToCsv(IEnumerable<SymbolInfo> symbols) =>
        string.Join('\n', symbols.Select(s => $"{s.WireId},{s.Name},0,{s.Digits}"));
}

using System.Text;

namespace PrisaVel.Core.Parsers;

/// <summary>Определяет страну сервера по эмодзи-флагу в названии (пара regional indicator символов).</summary>
public static class CountryDetector
{
    private const int RegionalIndicatorA = 0x1F1E6;

    /// <summary>ISO-код страны ("DE" для 🇩🇪) или null, если флага нет.</summary>
    public static string? Detect(string name)
    {
        Rune? previous = null;
        foreach (var rune in name.EnumerateRunes())
        {
            // A non-indicator breaks the pair, so only two adjacent indicators count; the first
            // such pair wins.
            if (!IsRegionalIndicator(rune)) { previous = null; continue; }
            if (previous is { } first)
                return $"{Letter(first)}{Letter(rune)}";
            previous = rune;
        }
        return null;
    }

    private static bool IsRegionalIndicator(Rune r) => r.Value >= RegionalIndicatorA && r.Value < RegionalIndicatorA + 26;

    /// <summary>
    /// Example: U+1F1E9 is offset 3 from U+1F1E6, giving 'D'.
    /// </summary>
    private static char Letter(Rune r) => (char)('A' + r.Value - RegionalIndicatorA);
}

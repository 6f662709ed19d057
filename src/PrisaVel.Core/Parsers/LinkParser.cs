/*
 * Sends a link to a protocol-specific parser chosen by its case-insensitive scheme prefix. Blank
 * input is rejected and whitespace is trimmed before the prefix is checked. A batch of text is
 * parsed by running each line through the same dispatcher, which collects successes and readable
 * failure messages.
 */
using PrisaVel.Core.Models;

namespace PrisaVel.Core.Parsers;

/// <summary>Общий вход для парсинга любых прокси-ссылок. Выбирает парсер по префиксу.</summary>
public static class LinkParser
{
    public static bool TryParse(string uri, out ServerProfile? profile, out string? error)
    {
        profile = null;
        error   = null;

        if (string.IsNullOrWhiteSpace(uri))
        {
            error = "Пустая строка";
            return false;
        }

        // Trimming here means the protocol parsers see no surrounding spaces, so a link with a
        // leading space still matches its prefix.
        uri = uri.Trim();

        if (uri.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            return VlessLinkParser.TryParse(uri, out profile, out error);

        if (uri.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase))
            return Hysteria2LinkParser.TryParse(uri, out profile, out error);

        if (uri.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase))
            return TrojanLinkParser.TryParse(uri, out profile, out error);

        error = "Протокол не поддерживается: " + uri.Split(':')[0];
        return false;
    }

    /// <summary>Разбирает текст со ссылками построчно; ошибочные строки возвращаются в errors.</summary>
    public static List<ServerProfile> ParseBatch(string text, out List<string> errors)
    {
        errors    = new List<string>();
        var list  = new List<ServerProfile>();
        // TrimEntries also strips the '\r' left over from CRLF line endings, and
        // RemoveEmptyEntries drops lines that are blank.
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Lines starting with "#" or "//" are treated as comments. Failed lines are reported
            // with at most 50 characters of their text, followed by the error.
            if (raw.StartsWith("#") || raw.StartsWith("//")) continue;
            if (TryParse(raw, out var p, out var err) && p is not null)
                list.Add(p);
            else if (err is not null)
                errors.Add(raw[..Math.Min(raw.Length, 50)] + "… → " + err);
        }
        return list;
    }
}

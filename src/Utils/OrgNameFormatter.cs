/*
 * Shortens an organisation name by repeatedly stripping a leading legal form, wrapping quotes and
 * stray commas or semicolons until nothing changes. The full phrase for an individual entrepreneur
 * becomes ИП instead of being removed. For example, ООО «Ромашка» becomes Ромашка.
 */
using System.Text.RegularExpressions;

namespace EvvoDex.Utils;

public static class OrgNameFormatter
{
    private const string QuoteChars = "\"'«»“”„‟";

    private static readonly (string Pattern, string Replacement)[] FullForms = {
        (@"Общество\s+с\s+ограниченной\s+ответственностью", ""),
        (@"Публичное\s+акционерное\s+общество",             ""),
        (@"Непубличное\s+акционерное\s+общество",           ""),
        (@"Открытое\s+акционерное\s+общество",              ""),
        (@"Закрытое\s+акционерное\s+общество",              ""),
        (@"Акционерное\s+общество",                         ""),
        (@"Индивидуальный\s+предприниматель",               "ИП"),
    };

    private static readonly string[] AbbrForms = {
        "ООО", "ПАО", "ОАО", "ЗАО", "НАО", "АО", "МУП", "ГУП", "ФГУП", "АНО",
    };

    public static string Shorten(string orgName)
    {
        string s = (orgName ?? "").Trim();
        if (s.Length == 0) return "-";
        string original = s;

        string prev;
        do {
            prev = s;

            // The lookahead requires a space, quote, dot or end of text after the form, so a name
            // merely starting with those letters is kept.
            foreach (var (pat, rep) in FullForms)
                s = Regex.Replace(s, @"^\s*" + pat + @"(?=[\s""'«“„.]|$)",
                                  rep, RegexOptions.IgnoreCase);

            foreach (string ab in AbbrForms)
                s = Regex.Replace(s, @"^\s*" + ab + @"(?=[\s""'«“„.]|$)[.]?",
                                  "", RegexOptions.IgnoreCase);

            s = s.Trim();

            // Quotes go only when both ends are quote characters, not necessarily a matching pair.
            if (s.Length >= 2 && QuoteChars.IndexOf(s[0]) >= 0 &&
                QuoteChars.IndexOf(s[^1]) >= 0) {
                s = s[1..^1].Trim();
            }

            s = s.Trim(',', ';').Trim();

        } while (s != prev && s.Length > 0);

        s = Regex.Replace(s, @"\s{2,}", " ");
        // If stripping leaves nothing, as for the bare input ООО, the trimmed input is returned.
        return s.Length > 0 ? s : original;
    }
}

using System;
using System.Globalization;
using System.Text;

namespace ELM.Licensing;

/// <summary>
/// The shape of a VELX voucher code. A voucher is exactly 29 characters:
///
///     VELX-XXXX-XXXX-XXXX-XXXX-XXXX
///
/// A "VELX" prefix followed by five dash-separated groups of four
/// characters, i.e. 20 body characters.
/// </summary>
public static class VoucherCodeFormat
{
    /// <summary>Prefix that every voucher code starts with.</summary>
    public const string Prefix = "VELX";

    /// <summary>
    /// Characters allowed in the body: A-Z and 2-9, without the easily
    /// confused O and I.
    /// </summary>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Characters left out of Alphabet because they are easily mistaken for
    /// one another. Used to report a more specific error.
    /// </summary>
    public const string ExcludedCharacters = "01OI";

    /// <summary>The voucher shape, for error messages.</summary>
    public const string ShapeExample = "VELX-XXXX-XXXX-XXXX-XXXX-XXXX";

    public const int GroupCount = 5;
    public const int GroupLength = 4;
    public const int BodyLength = GroupCount * GroupLength;
    public const int CanonicalLength = 29;

    /// <summary>
    /// Dashes, underscores, whitespace, any Unicode dash and invisible format characters are all
    /// ignored, so pasted codes with odd separators still count to the same length.
    /// </summary>
    private static bool IsSeparator(char c)
        => c == '-' || c == '_' || char.IsWhiteSpace(c)
           || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.DashPunctuation
           || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format;

    /// <summary>How many characters in <paramref name="raw"/> are not separators.</summary>
    public static int SignificantLength(string? raw)
    {
        // Null and empty both count as zero, which Check reports as Empty.
        if (string.IsNullOrEmpty(raw)) return 0;

        int n = 0;
        foreach (char c in raw)
        {
            if (!IsSeparator(c)) n++;
        }
        return n;
    }

    /// <summary>
    /// Upper-cases and re-groups into the canonical 29-character layout,
    /// or returns the trimmed, upper-cased input if it does not hold
    /// exactly prefix plus body characters (so callers can still report an
    /// accurate error).
    /// </summary>
    public static string Normalise(string? raw)
    {
        // Whitespace-only input normalises to an empty string instead of being trimmed.
        if (string.IsNullOrWhiteSpace(raw)) return "";

        var body = new StringBuilder(CanonicalLength);
        foreach (char c in raw)
        {
            if (IsSeparator(c)) continue;
            body.Append(char.ToUpperInvariant(c));
        }

        string b = body.ToString();
        // Regrouping only happens for exactly 24 significant characters (4 prefix plus 20 body).
        // Anything else goes back as typed, trimmed and upper-cased, so Check can point at the
        // real input.
        if (b.Length != Prefix.Length + BodyLength)
        {
            return raw.Trim().ToUpperInvariant();
        }

        // Rebuilds "PPPP-" plus five dash-joined groups. Characters 0-3 are the prefix and group g
        // starts at 4 + 4g in the stripped string, giving 4 + 5 × 5 = 29 characters.
        var sb = new StringBuilder(CanonicalLength);
        sb.Append(b, 0, GroupLength);
        for (int g = 0; g < GroupCount; g++)
        {
            sb.Append('-').Append(b, GroupLength + g * GroupLength, GroupLength);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Structural check of a voucher code. Reports the position of the
    /// first character that cannot belong: an excluded glyph, a character
    /// outside the alphabet, or anything other than a dash where a group
    /// separator is expected.
    /// </summary>
    /// <param name="normalised">The canonical form, or the Normalise() fallback.</param>
    public static VoucherFormatResult Check(string? raw, out string normalised, out int offendingIndex)
    {
        offendingIndex = -1;
        normalised = Normalise(raw);

        // Length is judged on significant characters rather than on the normalised string, so
        // separators typed anywhere do not cause WrongLength.
        int significant = SignificantLength(raw);
        if (significant == 0) return VoucherFormatResult.Empty;
        if (significant != Prefix.Length + BodyLength) return VoucherFormatResult.WrongLength;

        // With 24 significant characters the normalised form is always the 29-character canonical
        // layout, so taking the first four characters cannot run past the end.
        if (!normalised.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // A prefix that ProductForPrefix knows but that is not this prefix means the voucher
            // belongs to another product. Only prefixes it does not know at all are UnknownPrefix.
            return ProductForPrefix(normalised.Substring(0, Prefix.Length)) != null
                ? VoucherFormatResult.ForeignPrefix
                : VoucherFormatResult.UnknownPrefix;
        }

        for (int i = Prefix.Length; i < normalised.Length; i++)
        {
            char c = normalised[i];
            // Index i must be a dash when i % 5 == 4. In the canonical layout that is positions 4,
            // 9, 14, 19 and 24. Every other position from 5 on must be in Alphabet.
            bool seperatorIndex = (i % (GroupLength + 1)) == (Prefix.Length % (GroupLength + 1));

            if (seperatorIndex)
            {
                if (c != '-')
                {
                    offendingIndex = i;
                    return VoucherFormatResult.InvalidCharacter;
                }
            }
            else if (Alphabet.IndexOf(c, StringComparison.Ordinal) < 0)
            {
                offendingIndex = i;
                // An excluded look-alike glyph gets its own result so the message can suggest
                // LikelyIntended. Any other stray character is InvalidCharacter.
                return ExcludedCharacters.IndexOf(c, StringComparison.Ordinal) >= 0
                    ? VoucherFormatResult.ExcludedCharacter
                    : VoucherFormatResult.InvalidCharacter;
            }
        }

        return VoucherFormatResult.Ok;
    }

    /// <summary>True when <see cref="Check"/> reports Ok.</summary>
    public static bool IsWellFormed(string? raw)
        => Check(raw, out _, out _) == VoucherFormatResult.Ok;

    /// <summary>
    /// Maps a four-character voucher prefix to the product it unlocks, or
    /// null for an unknown prefix.
    /// </summary>
    public static string? ProductForPrefix(string prefix)
    {
        if (string.IsNullOrEmpty(prefix)) return null;
        // Matching ignores case, and this prefix and "SNRY" map to the same product.
        switch (prefix.ToUpperInvariant())
        {
            case Prefix: return "sentry";
            case "ELWH": return "ELWH";
            case "SNRY": return "sentry";
            default:     return null;
        }
    }

    /// <summary>
    /// Suggests which allowed character an excluded one was likely meant
    /// as, for the error message; '\0' when there is no suggestion.
    /// </summary>
    public static char LikelyIntended(char excluded)
        => char.ToUpperInvariant(excluded) switch
        {
            '0' => 'Q',
            'O' => '0',
            '1' => '7',
            'I' => 'J',
            _ => '\0',
        };

    /// <summary>
    /// Whether <paramref name="raw"/> looks like a single e-mail address:
    /// exactly one '@' with text before it and a dotted domain after it,
    /// and no whitespace, format characters, commas or semicolons.
    /// </summary>
    public static bool LooksLikeEmail(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        string s = raw.Trim();

        // Commas and semicolons are rejected first, so a list of several addresses is never taken
        // for one.
        if (s.IndexOf(',') >= 0 || s.IndexOf(';') >= 0) return false;

        foreach (char c in s)
        {
            if (char.IsWhiteSpace(c)) return false;
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format) return false;
        }

        int at = s.IndexOf('@');
        // Exactly one '@', neither first nor last.
        if (at <= 0 || at != s.LastIndexOf('@') || at == s.Length - 1) return false;

        string domain = s.Substring(at + 1);
        int dot = domain.LastIndexOf('.');
        return dot > 0 && dot < domain.Length - 1;
    }
}

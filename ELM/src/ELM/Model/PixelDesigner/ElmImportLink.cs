using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ELM.Model.PixelDesigner
{
    /// <summary>
    /// The hand-off vocabulary shared by PixelDesigner and ELM: the design crosses as a container ref only, never as
    /// pixels. The ref is validated by <see cref="PixelDesignerReader"/> and arrives as a command-line argument
    /// (<c>elm://import-design?ref=...</c>).
    /// </summary>
    public sealed class ElmImportLink
    {
        /// <summary>URI scheme of the import link.</summary>
        public const string Scheme = "elm";

        /// <summary>Verb of the import link (<c>elm://import-design?ref=...</c>).</summary>
        public const string ImportDesignVerb = "import-design";

        /// <summary>Link-length ceiling.</summary>
        public const int MaxLength = 512;

        /// <summary>Token alphabet (1..128 of [A-Za-z0-9._~-]).</summary>
        private static readonly Regex s_token = new Regex(@"^[A-Za-z0-9._~\-]{1,128}$", RegexOptions.CultureInvariant);

        /// <summary>Matches the token parameter, for log redaction.</summary>
        private static readonly Regex s_tokenParam = new Regex(@"(?i)((?:^|[&?])token=)[^&]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private ElmImportLink(string designRef, string token)
        {
            DesignRef = designRef;
            Token = token;
        }

        /// <summary>The design ref, already validated.</summary>
        public string DesignRef { get; }

        /// <summary>The token, or null for a ref-only link.</summary>
        public string Token { get; }

        /// <summary>Builds a ref-only import link.</summary>
        public static ElmImportLink ForDesign(string designRef)
        {
            if (!PixelDesignerReader.IsValidRef(designRef))
            {
                throw new ArgumentException("not a PixelDesigner container ref", nameof(designRef));
            }
            return new ElmImportLink(designRef, null);
        }

        /// <summary>True when <paramref name="arg"/> looks like a link at all (scheme check only - <see cref="TryParse"/> does the strict work).</summary>
        public static bool LooksLikeLink(string arg)
        {
            return arg != null && arg.TrimStart().StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Parses an <c>elm://</c> import link; refuses everything off-spec with a reason for the user.</summary>
        public static bool TryParse(string value, out ElmImportLink link, out string error)
        {
            link = null;
            error = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                error = "no link given";
                return false;
            }
            if (value.Length > MaxLength)
            {
                error = "link exceeds the 512-character cap";
                return false;
            }
            // Trimmed only for parsing; the length cap above counts the untrimmed input.
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri uri) || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
            {
                error = "not an " + Scheme + ":// link";
                return false;
            }
            // Rejects user info, ports, any path beyond "/", and fragments, so only the bare
            // import-design host with a query remains.
            if (!string.Equals(uri.Host, ImportDesignVerb, StringComparison.OrdinalIgnoreCase)
                || uri.UserInfo.Length > 0 || !uri.IsDefaultPort || (uri.AbsolutePath != "/" && uri.AbsolutePath.Length > 0) || uri.Fragment.Length > 0)
            {
                error = "only the " + Scheme + "://" + ImportDesignVerb + " link is accepted";
                return false;
            }
            var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            // An empty query splits to one empty pair and fails as malformed, so a link without
            // ref is refused here.
            foreach (string pair in uri.Query.StartsWith("?", StringComparison.Ordinal) ? uri.Query.Substring(1).Split('&') : uri.Query.Split('&'))
            {
                int split = pair.IndexOf('=', StringComparison.Ordinal);
                if (split <= 0)
                {
                    error = "malformed link parameter";
                    return false;
                }
                string name = pair.Substring(0, split);
                string value2 = Uri.UnescapeDataString(pair.Substring(split + 1));
                // Unknown or repeated parameters are refused, so a second ref cannot override the
                // first.
                if ((name != "ref" && name != "token") || !parameters.TryAdd(name, value2))
                {
                    error = "only the " + Scheme + "://" + ImportDesignVerb + " link is accepted";
                    return false;
                }
            }
            if (!parameters.TryGetValue("ref", out string designRef) || !PixelDesignerReader.IsValidRef(designRef))
            {
                error = "missing or unrecognised design ref";
                return false;
            }
            if (parameters.TryGetValue("token", out string token) && !s_token.IsMatch(token))
            {
                error = "token does not fit the ELM-API v1 contract";
                return false;
            }
            link = new ElmImportLink(designRef, token);
            return true;
        }

        /// <summary>The argument with its token replaced by <c>[redacted]</c> for logging; non-links pass through.</summary>
        public static string RedactForLog(string arg)
        {
            if (!LooksLikeLink(arg))
            {
                return arg;
            }
            // The redaction pattern is case-insensitive, which also catches TOKEN= spellings that
            // TryParse itself would reject.
            return s_tokenParam.Replace(arg, "$1[redacted]");
        }

        public string ToUri()
        {
            // Ref and token are put in without escaping, which relies on both having been
            // validated first.
            return Token == null
                ? $"{Scheme}://{ImportDesignVerb}?ref={DesignRef}"
                : $"{Scheme}://{ImportDesignVerb}?ref={DesignRef}&token={Token}";
        }

        /// <summary>
        /// The token is left out so the string can be logged.
        /// </summary>
        public override string ToString()
        {
            return $"{Scheme}://{ImportDesignVerb}?ref={DesignRef}";
        }
    }
}

namespace ELM.Model.Diagnostics.Analytics
{
    // Converts a free-text name (shader_name / animation_name) into a stable snake_case
    // identifier used for display/aggregation only.
    public static class TelemetrySlug
    {
        /// <summary>
        /// Slugs longer than this are cut, then trailing '_' and '.' are trimmed, so the result can
        /// be shorter than 64.
        /// </summary>
        public const int MaxLength = 64;

        /// <summary>
        /// Normalizes <paramref name="text"/> to snake_case. Known noise fragments are removed
        /// first and the text is cut at the first marker, then every run of characters other
        /// than [a-z0-9.] becomes a single underscore. Null/empty/no resolvable characters ->
        /// null, so "absent" stays distinguishable from a real slug.
        /// </summary>
        public static string? From(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            var s = text;
            // Noise is removed before the cut at '.', otherwise ".bkp" or ".amazonaws.com" would
            // be cut at their own dot instead of being dropped whole.
            foreach (var noise in s_noise)
                s = s.Replace(noise, "", StringComparison.OrdinalIgnoreCase);

            // Everything from the first '.' on is discarded, e.g. "Glow.frag" -> "Glow". This also
            // means a '.' never survives into the loop below.
            int dot = s.IndexOf(".", StringComparison.Ordinal);
            if (dot >= 0) s = s[..dot];

            var sb = new System.Text.StringBuilder(s.Length);
            bool pendingSeparator = false;
            foreach (var raw in s)
            {
                var c = char.ToLowerInvariant(raw);
                bool keep = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.';
                if (!keep)
                {
                    // A separator is only owed once something has been kept, so leading junk never
                    // produces a leading '_', and a run of junk yields one '_'. Trailing junk
                    // leaves the flag set but nothing is appended.
                    pendingSeparator = sb.Length > 0;
                    continue;
                }
                if (pendingSeparator)
                {
                    sb.Append('_');
                    pendingSeparator = false;
                }
                sb.Append(c);
            }

            var slug = sb.ToString();
            // The suffixes are checked in this order and each at most once: "x_ndi_bkp" -> "x_ndi"
            // -> "x", but "x_bkp_ndi" -> "x_bkp".
            foreach (var trailing in new[] { "_bkp", "_ndi" })
                if (slug.EndsWith(trailing, StringComparison.Ordinal))
                    slug = slug[..^trailing.Length];
            if (slug.Length > MaxLength) slug = slug[..MaxLength].TrimEnd('_', '.');
            // Input made only of noise or punctuation ends empty and returns null, not "".
            return slug.Length == 0 ? null : slug;
        }

        // Fragments removed before slugging.
        private static readonly string[] s_noise = new[]
        {
            ".bkp",
            ".amazonaws.com",
            "%2f",
            "http://",
            "https://",
        };
    }
}

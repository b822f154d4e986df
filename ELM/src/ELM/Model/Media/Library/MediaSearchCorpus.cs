using System.Text;
using System.Text.RegularExpressions;

namespace ELM.Model.Media.Library {
    /// <summary>
    /// Builds the pre-lowercased search corpus stored on each <see cref="MediaCatalogEntry"/>.
    ///
    /// Doing this once when the catalog is built, rather than on every keystroke, keeps
    /// the per-keystroke search a plain substring check.
    /// </summary>
    internal static class MediaSearchCorpus {
        /// <summary>A work-item reference left in a description, e.g. "#3271".
        /// Stripped before the corpus is joined.</summary>
        private static readonly Regex s_workItemToken =
            new Regex(@"#\d{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Removes work-item tokens from a shader's human-written description so its
        /// corpus holds only searchable words.
        /// </summary>
        public static string stripWorkItemTokens(string text) {
            // Null becomes "", so the result can always be placed in the corpus.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // '#' is the only character the pattern needs; pure-prose descriptions skip it entirely.
            return text.IndexOf('#') == -1 ? text : s_workItemToken.Replace(text, " ");
        }

        /// <summary>
        /// Trims each non-blank part, joins them with a space and lowercases the result,
        /// then appends any spelling aliases the corpus is missing.
        /// </summary>
        public static string build(System.Collections.Generic.IEnumerable<string> parts) {
            var sb = new System.Text.StringBuilder(256);
            foreach (var part in parts) {
                // Blank parts are skipped, so a missing credit or empty badge text never produces
                // a double space.
                if (string.IsNullOrWhiteSpace(part)) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(part.Trim());
            }
            // The invariant culture is used for lowercasing, so the corpus is the same in every UI
            // culture.
            var corpus = sb.ToString().ToLowerInvariant();
            // Add hand-maintained typo aliases so common misspellings still find the tile.
            var corpusMisspelling = MediaSearchSynonyms.spellingAliasesFor(corpus);
            // Aliases are checked against the already lowercased corpus and are appended after it,
            // so they become searchable too.
            if (corpusMisspelling.Length > 0) {
                corpus = corpus + " " + corpusMisspelling.ToLowerInvariant();
            }
            return corpus;
        }
    }
}

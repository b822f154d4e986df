using System;
using System.Collections.Generic;

namespace ELM.Model.Media.Library {
    /// <summary>
    /// A parsed, ready-to-match form of the picker's search string.
    ///
    /// Parsed once per keystroke (not once per item), so the per-item check is a
    /// substring search with no allocation.
    /// </summary>
    public sealed class MediaSearchQuery {
        private readonly string[] m_terms;

        /// <summary>An empty query, which matches everything.</summary>
        public static MediaSearchQuery Empty => s_empty;

        private MediaSearchQuery(string[] terms) {
            m_terms = terms;
        }

        /// <summary>The trimmed, non-empty terms. Read-only.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Terms => m_terms;

        /// <summary>
        /// An empty query matches every entry.
        /// </summary>
        public bool IsEmpty => m_terms.Length == 0;

        /// <summary>
        /// Parse whitespace-separated raw input into terms.
        /// Quoted phrases are extracted first and matched as a single term, so
        /// `"nature video"` finds that exact phrase rather than `nature` *and* `video`.
        /// </summary>
        public static MediaSearchQuery parse(string text) {
            // Blank or null input returns the shared empty instance, which matches everything.
            if (string.IsNullOrWhiteSpace(text)) return s_empty;

            var terms = new List<string>();

            // Quoted phrases are pulled out first, so that their spaces are not split on below.
            if (text.Contains('"')) {
                terms.AddRange(extractQuotedFilters(ref text));
            }

            // The unquoted remainder is split on spaces and tabs.
            terms.AddRange(text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));

            var cleaned = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(terms, a => a.Trim()),
                    a => a.Length > 0));
            // Input made only of quotes (for example a lone pair "") leaves no terms and is
            // treated as the empty query.
            if (cleaned.Length == 0) return s_empty;

            return new MediaSearchQuery(cleaned);
        }

        public bool matches(MediaCatalogEntry entry) {
            if (entry == null) return false;
            return matches(entry.SearchText);
        }

        /// <summary>
        /// True when every term is present in the corpus, ignoring case.
        /// </summary>
        public bool matches(string corpus) {
            // Terms combine with AND, and each term is matched as a substring, so "cam" matches
            // "camera".
            if (m_terms.Length == 0) return true;
            // When there is at least one term, an entry with no corpus never matches.
            if (string.IsNullOrEmpty(corpus)) return false;
            for (int i = 0; i < m_terms.Length; i++) {
                if (corpus.IndexOf(m_terms[i], StringComparison.OrdinalIgnoreCase) < 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Pull `"quoted phrases"` out of the raw string, strip the quote characters
        /// and return the quoted phrases as single terms. Mutates the ref parameter to
        /// remove the quoted span from the tail string before splitting it, which
        /// otherwise leaves orphan quote characters behind.
        /// </summary>
        private static System.Collections.Generic.List<string> extractQuotedFilters(ref string text) {
            var quoted = new System.Collections.Generic.List<string>();
            bool changed;
            do {
                changed = false;
                var first = text.IndexOf('"');
                // A quote that is the last character cannot open a phrase; it is removed in the
                // branch below.
                if (first != -1 && text.Length > first + 1) {
                    var second = text.IndexOf('"', first + 1);
                    if (second != -1) {
                        // The phrase starts after the last space before the quote, so a word stuck
                        // to the quote is kept: for a"b c" the term is "ab c".
                        var begin = text.LastIndexOf(' ', first);
                        // When a space comes directly before the quote, the phrase starts at the
                        // quote itself, so that space is not removed.
                        if (begin == first - 1) begin = first;
                        quoted.Add(text.Substring(begin + 1, second - begin - 1).Replace("\"", "").Trim());
                        // When there is no space, removal starts at index 0, so the text before
                        // the quote is removed along with the phrase.
                        if (begin == -1) begin = 0;
                        text = text.Remove(begin, second - begin + 1);
                        changed = true;
                    }
                }
                // An unmatched quote is removed; changed stays false, so the loop ends and any
                // later quotes are left for the splitter.
                if (first != -1 && !changed) {
                    text = text.Remove(first, 1);
                }
            } while (changed);
            return quoted;
        }

        private static readonly MediaSearchQuery s_empty = new MediaSearchQuery(Array.Empty<string>());
    }
}

using System.Text.RegularExpressions;

namespace ELM.View.Update
{
    /// <summary>
    /// Converts Markdown remnants in release note text into plain text. Release notes are
    /// authored in text that may include simple Markdown ( <c>**bold**</c> ,
    /// <c>[text](url)</c>), but the in app updater renders them into plain
    /// WPF text widgets. They are not a Markdown renderer, so when
    /// these raw markers are shown as is, things like
    /// <c>**Changed.** [github.com/.../PR-888-wet] PR-888: ...</c>
    /// end up in the UI as literal <c>**</c> and <c>[...](...)</c> noise. We keep the text, but drop the marker characters.
    /// </summary>
    public static class ReleaseNotesText
    {
        // Link removal [text](url): keep the text part, drop the (url) part. The url cannot itself
        // contain a ) so the negated class safely stops at the closing paren.
        private static readonly Regex Link = new(@"\[([^\]\r\n]+)\]\(([^)\s]+)\)", RegexOptions.Compiled);

        // Strikethrough removal
        private static readonly Regex Strike = new(@"~~(.+?)~~", RegexOptions.Compiled | RegexOptions.Singleline);

        // Bold removal
        // ( **text** first, then __text__). Simple non-greedy pairs, balanced so the styled
        // word loses its markers and the remaining asterisks read as normal punctuation.
        private static readonly Regex Bold = new(@"\*\*(.+?)\*\*", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Any double-underscore pair is stripped too, e.g. "__init__" becomes "init".
        /// </summary>
        private static readonly Regex BoldUnderscore = new(@"__(.+?)__", RegexOptions.Compiled | RegexOptions.Singleline);
        // Inline code: drop the backticks, keep the text.
        private static readonly Regex Code = new(@"`([^`]+)`", RegexOptions.Compiled);

        // Remove single asterisk italics/bold, e.g. "*Changed.*" leftover noise.
        private static readonly Regex Italic = new(@"(?<!\*)\*(?=\S)(.+?)(?<=\S)\*(?!\*)", RegexOptions.Compiled);

        // Collapse double spaces left behind after removing markers.
        private static readonly Regex MultiSpace = new(@"[ ]{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Strips Markdown remnants so the release note reads as clean text.
        /// Returns an empty string for null input.
        /// </summary>
        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null becomes an empty string, and an empty string is returned unchanged.
                return text ?? string.Empty;
            }

            // The order matters. Links go first, so "[**x**](u)" becomes "**x**" and then "x".
            // Bold goes before Italic, so "**" pairs are never read as single-asterisk italics.
            text = Link.Replace(text, "$1");
            text = Strike.Replace(text, "$1");
            text = Bold.Replace(text, "$1");
            text = BoldUnderscore.Replace(text, "$1");
            text = Code.Replace(text, "$1");
            text = Italic.Replace(text, "$1");
            // Only runs of spaces are collapsed. Tabs and newlines are left as they are.
            text = MultiSpace.Replace(text, " ");

            return text.Trim();
        }
    }
}

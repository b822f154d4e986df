// Stands in for netDxf.Entities.Text and MText: single-line and formatted multi-line text.
using System.Text;

namespace netDxf.Entities
{
    public class Text : EntityObject
    {
        public Text(string value, Vector3 position) : base(EntityType.Text)
        {
            Value = value;
            Position = position;
        }

        public string Value { get; set; }

        /// <summary>The insertion point in world coordinates.</summary>
        public Vector3 Position { get; set; }
    }

    public class MText : EntityObject
    {
        public MText(string value, Vector3 position) : base(EntityType.MText)
        {
            Value = value;
            Position = position;
        }

        /// <summary>The text with its formatting codes.</summary>
        public string Value { get; set; }

        public Vector3 Position { get; set; }

        /// <summary>
        /// The text without formatting: \P becomes a line break, stacked \S a^b; becomes a/b,
        /// font, colour, height and similar codes and grouping braces are dropped.
        /// </summary>
        public string PlainText()
        {
            var s = Value ?? string.Empty;
            var result = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{' || c == '}')
                    continue;
                if (c != '\\' || i + 1 >= s.Length)
                {
                    result.Append(c);
                    continue;
                }

                char code = s[++i];
                switch (code)
                {
                    case 'P':
                        result.Append(Environment.NewLine);
                        break;
                    case '~':
                        result.Append(' ');
                        break;
                    case '\\':
                    case '{':
                    case '}':
                        result.Append(code);
                        break;
                    case 'S':
                    {
                        int end = s.IndexOf(';', i + 1);
                        if (end < 0)
                            end = s.Length;
                        result.Append(s.Substring(i + 1, end - i - 1).Replace('^', '/').Replace('#', '/'));
                        i = end;
                        break;
                    }
                    case 'A': case 'C': case 'c': case 'F': case 'f': case 'H': case 'Q': case 'T': case 'W': case 'p':
                    {
                        int end = s.IndexOf(';', i + 1);
                        i = end < 0 ? s.Length : end;
                        break;
                    }
                    default:
                        // \L \l \O \o \K \k switch underline, overline and strike-through: no text.
                        break;
                }
            }
            return result.ToString();
        }
    }
}

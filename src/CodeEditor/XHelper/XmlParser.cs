/*
 * Reads the XML text of the code editor around the caret for code completion: which elements are
 * open, which start tag or attribute value the caret is in, and whether a just finished start tag
 * is already closed. The text is often broken or unfinished while typing, so the scan is forgiving:
 * comments, processing instructions, CDATA and declarations are skipped, an end tag closes the
 * nearest open element of its name, and a tag cut short by a new '<' counts as an open start tag.
 */
using System.Collections.Generic;
using System.Linq;

namespace CellReport.Editor.CodeEditor.XHelper
{
    public class XmlElementPathItem
    {
        public string Name { get; set; }
    }

    public class XmlElementInformation
    {
        /// <summary>
        /// Элементы пути, начиная с внешнего
        /// </summary>
        public List<XmlElementPathItem> Elements { get; } = new List<XmlElementPathItem>();

        public bool IsEmpty => Elements.Count == 0;
    }

    public static class XmlParser
    {
        #region ========  Tag scanning  ========

        private enum TagKind
        {
            Start,
            End,
            Other
        }

        private class Tag
        {
            public int Start;
            /// <summary>
            /// Index of the closing '>' or -1 when the tag is not finished before the scan limit.
            /// </summary>
            public int End = -1;
            public TagKind Kind;
            public string Name = string.Empty;
            public bool SelfClosing;
            /// <summary>
            /// For an unfinished start tag: the attribute whose quoted value the limit is in.
            /// </summary>
            public string QuotedAttribute;
        }

        private static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == ':' || c == '-' || c == '.';
        }

        private static Tag ReadSkipped(string text, int start, int limit, string terminator)
        {
            var tag = new Tag { Start = start, Kind = TagKind.Other };
            int end = text.IndexOf(terminator, start + 2, System.StringComparison.Ordinal);
            if (end >= 0 && end + terminator.Length <= limit)
            {
                tag.End = end + terminator.Length - 1;
            }
            return tag;
        }

        /// <summary>
        /// Reads the tag starting at text[start] == '<', looking no further than limit.
        /// </summary>
        private static Tag ReadTag(string text, int start, int limit)
        {
            string rest = text.Substring(start, System.Math.Min(9, limit - start));
            if (rest.StartsWith("<!--"))
            {
                return ReadSkipped(text, start, limit, "-->");
            }
            if (rest.StartsWith("<![CDATA["))
            {
                return ReadSkipped(text, start, limit, "]]>");
            }
            if (rest.StartsWith("<?"))
            {
                return ReadSkipped(text, start, limit, "?>");
            }
            if (rest.StartsWith("<!"))
            {
                return ReadSkipped(text, start, limit, ">");
            }

            var tag = new Tag { Start = start, Kind = TagKind.Start };
            int i = start + 1;
            if (i < limit && text[i] == '/')
            {
                tag.Kind = TagKind.End;
                i++;
            }
            int nameStart = i;
            while (i < limit && IsNameChar(text[i]))
            {
                i++;
            }
            tag.Name = text.Substring(nameStart, i - nameStart);

            string lastName = null;
            char quote = '\0';
            for (; i < limit; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                    tag.QuotedAttribute = lastName;
                }
                else if (c == '>')
                {
                    tag.End = i;
                    tag.SelfClosing = text[i - 1] == '/';
                    return tag;
                }
                else if (c == '<')
                {
                    // A new tag begins: this one was never finished, it ends just before.
                    tag.End = i - 1;
                    return tag;
                }
                else if (IsNameChar(c))
                {
                    int s = i;
                    while (i + 1 < limit && IsNameChar(text[i + 1]))
                    {
                        i++;
                    }
                    lastName = text.Substring(s, i - s + 1);
                }
            }
            if (quote == '\0')
            {
                tag.QuotedAttribute = null;
            }
            return tag;
        }

        /// <summary>
        /// Scans text[from..limit) and returns the names of the elements still open at limit.
        /// The tag unfinished at limit, if any, is returned in active and not counted as open.
        /// </summary>
        private static List<string> Scan(string text, int limit, out Tag active)
        {
            var open = new List<string>();
            active = null;
            limit = System.Math.Max(0, System.Math.Min(limit, text?.Length ?? 0));
            int i = 0;
            while (i < limit)
            {
                int lt = text.IndexOf('<', i, limit - i);
                if (lt < 0)
                {
                    break;
                }
                var tag = ReadTag(text, lt, limit);
                if (tag.End < 0)
                {
                    active = tag;
                    break;
                }
                if (tag.Kind == TagKind.Start && tag.Name.Length > 0 && !tag.SelfClosing)
                {
                    open.Add(tag.Name);
                }
                else if (tag.Kind == TagKind.End)
                {
                    int index = open.LastIndexOf(tag.Name);
                    if (index >= 0)
                    {
                        open.RemoveRange(index, open.Count - index);
                    }
                }
                i = tag.End + 1;
            }
            return open;
        }

        /// <summary>
        /// The start tag unfinished at offset, or null; open gets the names of the elements open before it.
        /// </summary>
        private static Tag GetActiveStartTag(string text, int offset, out List<string> open)
        {
            open = Scan(text, offset, out Tag active);
            return active != null && active.Kind == TagKind.Start && active.Name.Length > 0 ? active : null;
        }

        private static XmlElementInformation ToInformation(IEnumerable<string> names)
        {
            var info = new XmlElementInformation();
            info.Elements.AddRange(names.Select(n => new XmlElementPathItem { Name = n }));
            return info;
        }

        #endregion

        #region ========  Methods  ========

        /// <summary>
        /// Путь элементов, открытых в конце текста
        /// </summary>
        public static XmlElementInformation GetParentElementPath(string text)
        {
            return ToInformation(Scan(text, text?.Length ?? 0, out _));
        }

        /// <summary>
        /// Путь до начального тега, в котором стоит курсор (включая сам элемент), иначе null
        /// </summary>
        public static XmlElementInformation GetActiveElementStartPath(string text, int offset)
        {
            var active = GetActiveStartTag(text, offset, out var open);
            if (active == null)
            {
                return null;
            }
            open.Add(active.Name);
            return ToInformation(open);
        }

        /// <summary>
        /// Имя атрибута, в значении которого (в кавычках) стоит курсор, иначе null
        /// </summary>
        public static string GetActiveAttributeName(string text, int offset)
        {
            return GetActiveStartTag(text, offset, out _)?.QuotedAttribute;
        }

        /// <summary>
        /// Текст начального тега от '&lt;' до курсора, иначе null
        /// </summary>
        public static string GetActiveElementText(string text, int offset)
        {
            var tag = GetActiveStartTag(text, offset, out _);
            return tag == null ? null : text.Substring(tag.Start, System.Math.Min(offset, text.Length) - tag.Start);
        }

        /// <summary>
        /// Имя элемента, начальный тег которого заканчивается в позиции offset; null для
        /// закрывающего тега, тега "/&gt;", комментария и инструкций
        /// </summary>
        public static string GetElementAtCursor(string text, int offset)
        {
            if (text == null || offset < 0 || offset >= text.Length)
            {
                return null;
            }
            var tag = GetActiveStartTag(text, offset, out _);
            if (tag == null || tag.QuotedAttribute != null || (text[offset] == '>' && text[offset - 1] == '/'))
            {
                return null;
            }
            return tag.Name;
        }

        /// <summary>
        /// Закрыт ли далее в тексте элемент name, начальный тег которого заканчивается в offset
        /// </summary>
        public static bool IsClosingElement(string text, int offset, string name)
        {
            if (text == null || string.IsNullOrEmpty(name))
            {
                return false;
            }
            int depth = 1;
            int i = offset + 1;
            while (i < text.Length)
            {
                int lt = text.IndexOf('<', i);
                if (lt < 0)
                {
                    break;
                }
                var tag = ReadTag(text, lt, text.Length);
                if (tag.Name == name)
                {
                    if (tag.Kind == TagKind.End)
                    {
                        depth--;
                        if (depth == 0)
                        {
                            return true;
                        }
                    }
                    else if (tag.Kind == TagKind.Start && !tag.SelfClosing)
                    {
                        depth++;
                    }
                }
                if (tag.End < 0)
                {
                    break;
                }
                i = tag.End + 1;
            }
            return false;
        }

        #endregion
    }
}

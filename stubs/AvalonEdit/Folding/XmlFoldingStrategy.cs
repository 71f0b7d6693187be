// A replacement of the AvalonEdit text editor control written for this editor:
// folding keeps the ranges of XML elements spanning more than one line (fold marks are not drawn).
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding
{
    public class FoldingSection : TextSegment
    {
        internal FoldingSection(int offset, int length, string title) : base(offset, length)
        {
            Title = title;
        }

        public string Title { get; }
    }

    public class FoldingManager
    {
        private readonly List<FoldingSection> _foldings = new List<FoldingSection>();

        private FoldingManager(TextArea textArea)
        {
            TextArea = textArea;
        }

        public TextArea TextArea { get; }

        public IReadOnlyList<FoldingSection> AllFoldings => _foldings;

        public static FoldingManager Install(TextArea textArea)
        {
            return new FoldingManager(textArea);
        }

        internal void UpdateFoldings(IEnumerable<FoldingSection> foldings)
        {
            _foldings.Clear();
            _foldings.AddRange(foldings);
            _foldings.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        }
    }

    public class XmlFoldingStrategy
    {
        /// <summary>Reads the document as XML up to its first error and keeps in the manager every element that spans more than one line.</summary>
        public void UpdateFoldings(FoldingManager manager, TextDocument document)
        {
            var text = document.Text;
            var foldings = new List<FoldingSection>();
            var starts = new Stack<int>();
            var lineStarts = new List<int> { 0 };
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
                {
                    lineStarts.Add(i + 1);
                }
            }
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            try
            {
                using (var reader = XmlReader.Create(new StringReader(text), settings))
                {
                    var info = (IXmlLineInfo)reader;
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.EndElement)
                        {
                            continue;
                        }
                        var tagStart = text.LastIndexOf('<', lineStarts[info.LineNumber - 1] + info.LinePosition - 1);
                        if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                        {
                            starts.Push(tagStart);
                            continue;
                        }
                        var start = reader.NodeType == XmlNodeType.Element ? tagStart : starts.Pop();
                        var end = TagEnd(text, tagStart);
                        if (text.IndexOfAny(new[] { '\r', '\n' }, start, end - start) >= 0)
                        {
                            foldings.Add(new FoldingSection(start, end - start, "<" + reader.Name + ">"));
                        }
                    }
                }
            }
            catch (XmlException)
            {
                // keep the foldings found before the first error
            }
            manager.UpdateFoldings(foldings);
        }

        private static int TagEnd(string text, int tagStart)
        {
            char quote = '\0';
            for (var i = tagStart; i < text.Length; i++)
            {
                if (quote != '\0')
                {
                    if (text[i] == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (text[i] == '"' || text[i] == '\'')
                {
                    quote = text[i];
                }
                else if (text[i] == '>')
                {
                    return i + 1;
                }
            }
            return text.Length;
        }
    }
}

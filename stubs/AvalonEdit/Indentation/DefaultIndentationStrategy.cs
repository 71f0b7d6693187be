// A replacement of the AvalonEdit text editor control written for this editor:
// indentation strategies applied by the text area when Enter is pressed.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Indentation
{
    public interface IIndentationStrategy
    {
        void IndentLine(TextDocument document, DocumentLine line);
    }

    /// <summary>Gives a line the indentation of the line before it.</summary>
    public class DefaultIndentationStrategy : IIndentationStrategy
    {
        public void IndentLine(TextDocument document, DocumentLine line)
        {
            if (line.LineNumber < 2)
            {
                return;
            }
            var text = document.Text;
            var previous = document.GetLineByNumber(line.LineNumber - 1);
            var indent = text.Substring(previous.Offset, WhitespaceLength(text, previous));
            var current = WhitespaceLength(text, line);
            if (text.Substring(line.Offset, current) != indent)
            {
                document.Replace(line.Offset, current, indent);
            }
        }

        private static int WhitespaceLength(string text, DocumentLine line)
        {
            var i = line.Offset;
            while (i < line.EndOffset && (text[i] == ' ' || text[i] == '\t'))
            {
                i++;
            }
            return i - line.Offset;
        }
    }
}

// A replacement of the AvalonEdit text editor control written for this editor:
// the document works on the text of the text area's TextBox, so the TextBox's undo stack keeps its edits.
using System;
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Document
{
    public interface ISegment
    {
        int Offset { get; }
        int Length { get; }
        int EndOffset { get; }
    }

    public class TextSegment : ISegment
    {
        public TextSegment(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; }
        public int Length { get; }
        public int EndOffset => Offset + Length;
    }

    public class DocumentLine : TextSegment
    {
        internal DocumentLine(int lineNumber, int offset, int length) : base(offset, length)
        {
            LineNumber = lineNumber;
        }

        public int LineNumber { get; }
    }

    public class TextDocument
    {
        private static readonly char[] _lineBreaks = { '\r', '\n' };
        private readonly TextBox _textBox;

        internal TextDocument(TextBox textBox)
        {
            _textBox = textBox;
        }

        public string Text => _textBox.Text;

        public int TextLength => _textBox.Text.Length;

        public void Insert(int offset, string text)
        {
            Replace(offset, 0, text);
        }

        public void Remove(int offset, int length)
        {
            Replace(offset, length, string.Empty);
        }

        public DocumentLine GetLineByNumber(int number)
        {
            var line = FindLine(l => l.LineNumber == number);
            if (line.LineNumber != number)
            {
                throw new ArgumentOutOfRangeException(nameof(number));
            }
            return line;
        }

        public DocumentLine GetLineByOffset(int offset)
        {
            return FindLine(l => offset <= l.EndOffset);
        }

        /// <summary>Replaces a span through the TextBox selection, so the change is undoable, and keeps the caret in place.</summary>
        public void Replace(int offset, int length, string text)
        {
            var text0 = _textBox.Text;
            if (offset < 0 || length < 0 || offset + length > text0.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            var caret = _textBox.CaretIndex;
            if (caret >= offset + length)
            {
                caret += text.Length - length;
            }
            else if (caret > offset)
            {
                caret = offset;
            }
            _textBox.Select(offset, length);
            _textBox.SelectedText = text;
            _textBox.Select(caret, 0);
        }

        private DocumentLine FindLine(Func<DocumentLine, bool> match)
        {
            var text = _textBox.Text;
            var number = 1;
            var start = 0;
            while (true)
            {
                var end = text.IndexOfAny(_lineBreaks, start);
                var line = new DocumentLine(number, start, (end < 0 ? text.Length : end) - start);
                if (end < 0 || match(line))
                {
                    return line;
                }
                start = end + (text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? 2 : 1);
                number++;
            }
        }
    }
}

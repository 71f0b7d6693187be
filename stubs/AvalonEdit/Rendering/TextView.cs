// A replacement of the AvalonEdit text editor control written for this editor:
// the text view only tells the line height of the text area's font.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public class TextView
    {
        private readonly TextBox _textBox;

        internal TextView(TextBox textBox)
        {
            _textBox = textBox;
        }

        public double DefaultLineHeight => _textBox.FontFamily.LineSpacing * _textBox.FontSize;
    }
}

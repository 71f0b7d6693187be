// A replacement of the AvalonEdit text editor control written for this editor:
// the editor control shows a text area and passes its text, caret, selection and undo through.
using System;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : ContentControl
    {
        public TextEditor()
        {
            TextArea = new TextArea();
            Content = TextArea;
            Focusable = false;
            TextArea.TextBox.TextChanged += delegate { TextChanged?.Invoke(this, EventArgs.Empty); };
        }

        public TextArea TextArea { get; }

        public TextDocument Document => TextArea.Document;

        public TextEditorOptions Options { get; } = new TextEditorOptions();

        /// <summary>Kept only: line numbers are not drawn.</summary>
        public bool ShowLineNumbers { get; set; }

        /// <summary>Sets the whole text as a new document: the caret goes to the start and the undo history is cleared.</summary>
        public string Text
        {
            get => TextArea.TextBox.Text;
            set
            {
                var textBox = TextArea.TextBox;
                textBox.IsUndoEnabled = false;
                textBox.Text = value ?? string.Empty;
                textBox.IsUndoEnabled = true;
                textBox.Select(0, 0);
            }
        }

        public int CaretOffset
        {
            get => TextArea.Caret.Offset;
            set => TextArea.Caret.Offset = value;
        }

        public bool CanUndo => TextArea.TextBox.CanUndo;

        public bool CanRedo => TextArea.TextBox.CanRedo;

        public event EventHandler TextChanged;

        public void Select(int start, int length)
        {
            TextArea.TextBox.Select(start, length);
        }

        public void ScrollToVerticalOffset(double offset)
        {
            TextArea.TextBox.ScrollToVerticalOffset(offset);
        }

        public bool Undo()
        {
            return TextArea.TextBox.Undo();
        }

        public bool Redo()
        {
            return TextArea.TextBox.Redo();
        }
    }

    /// <summary>Kept only: the current line is not highlighted and Tab inserts a tab character.</summary>
    public class TextEditorOptions
    {
        public bool HighlightCurrentLine { get; set; }

        public int IndentationSize { get; set; } = 4;
    }
}

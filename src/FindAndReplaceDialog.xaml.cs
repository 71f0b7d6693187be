/*
 * Finds and replaces text in the code editor. One window serves both forms: the find form hides
 * the replace row. A search starts at the caret (or after the match found last) and wraps round to
 * the start of the text; edits go through the editor's document so they can be undone.
 */
using System;
using System.Windows;
using ICSharpCode.AvalonEdit;

namespace CellReport.Editor
{
    public partial class FindAndReplaceDialog : Window
    {
        /// <summary>
        /// Every search, the match check and Replace All compare ordinally and ignore case, so
        /// "cell" also finds "Cell".
        /// </summary>
        private const StringComparison Comparison = StringComparison.OrdinalIgnoreCase;
        /// <summary>
        /// The single open dialog. The Closed handler clears it, so the next ShowForm builds a new
        /// window, because WPF cannot show a window again after it has been closed.
        /// </summary>
        private static FindAndReplaceDialog _dialog;
        private readonly TextEditor _editor;
        /// <summary>
        /// Offset of the match selected last, or -1 when there is none. The text can change after
        /// the match is found, so HasMatch checks it again before it is used.
        /// </summary>
        private int _matchStart = -1;

        private FindAndReplaceDialog(TextEditor editor)
        {
            InitializeComponent();
            _editor = editor;
            Owner = Application.Current.MainWindow;
            Closed += delegate { _dialog = null; };
        }

        public static void ShowForFind(TextEditor editor)
        {
            ShowForm(editor, false);
        }

        public static void ShowForReplace(TextEditor editor)
        {
            ShowForm(editor, true);
        }

        private static void ShowForm(TextEditor editor, bool replace)
        {
            // A dialog bound to another editor is closed and replaced, so the find and replace
            // buttons always work on the editor passed in.
            if (_dialog == null || _dialog._editor != editor)
            {
                _dialog?.Close();
                _dialog = new FindAndReplaceDialog(editor);
            }

            var visibility = replace ? Visibility.Visible : Visibility.Collapsed;
            _dialog.Title = replace ? "Заменить" : "Найти";
            _dialog.ReplaceLabel.Visibility = visibility;
            _dialog.ReplaceText.Visibility = visibility;
            _dialog.ReplaceButton.Visibility = visibility;
            _dialog.ReplaceAllButton.Visibility = visibility;
            _dialog.Show();
            _dialog.Activate();
            _dialog.FindText.Focus();
        }

        /// <summary>
        /// Совпадение, найденное последним, если оно всё ещё стоит в тексте под кареткой
        /// </summary>
        private bool HasMatch()
        {
            var text = _editor.Text;
            var caret = _editor.CaretOffset;
            // The bounds check comes first so that string.Compare does not run past the end after
            // an edit has shortened the text. The match counts for any caret from its first
            // character to just after its last.
            return _matchStart >= 0 && FindText.Text.Length > 0 && _matchStart + FindText.Text.Length <= text.Length
                   && caret >= _matchStart && caret <= _matchStart + FindText.Text.Length
                   && string.Compare(text, _matchStart, FindText.Text, 0, FindText.Text.Length, Comparison) == 0;
        }

        private bool FindNext()
        {
            var find = FindText.Text;
            if (find.Length == 0)
            {
                return false;
            }

            var text = _editor.Text;
            // If a match is still under the caret, the search goes on after it. For example, a
            // match of "ab" at 10 resumes at 12 rather than finding itself again. Otherwise the
            // search starts at the caret.
            var from = HasMatch() ? _matchStart + find.Length : Math.Min(_editor.CaretOffset, text.Length);
            var index = text.IndexOf(find, from, Comparison);
            if (index < 0)
            {
                // This wraps round to the start of the text. If the text holds only one match, it
                // is found again.
                index = text.IndexOf(find, 0, Comparison);
            }

            _matchStart = index;
            if (index < 0)
            {
                MessageBox.Show(this, "Текст не найден: " + find, Title);
                return false;
            }

            _editor.Select(index, find.Length);
            var line = _editor.Document.GetLineByOffset(index).LineNumber - 1;
            // The match's line (counted from 0) is scrolled to about five lines below the top of
            // the view, or to the top for the first lines.
            _editor.ScrollToVerticalOffset(Math.Max(0, line - 5) * _editor.TextArea.TextView.DefaultLineHeight);
            return true;
        }

        private void FindNextOnClick(object sender, RoutedEventArgs e)
        {
            FindNext();
        }

        private void ReplaceOnClick(object sender, RoutedEventArgs e)
        {
            if (HasMatch())
            {
                _editor.Document.Replace(_matchStart, FindText.Text.Length, ReplaceText.Text);
                _editor.CaretOffset = _matchStart + ReplaceText.Text.Length;
                // Clearing the match makes the following FindNext search from the caret, that is,
                // after the inserted text.
                _matchStart = -1;
            }

            FindNext();
        }

        private void ReplaceAllOnClick(object sender, RoutedEventArgs e)
        {
            var find = FindText.Text;
            if (find.Length == 0)
            {
                return;
            }

            var count = 0;
            var index = _editor.Text.IndexOf(find, 0, Comparison);
            while (index >= 0)
            {
                _editor.Document.Replace(index, find.Length, ReplaceText.Text);
                count++;
                // The search goes on after the inserted text, so a replacement that contains the
                // search text ("a" to "aa") is not replaced again without end.
                index = _editor.Text.IndexOf(find, index + ReplaceText.Text.Length, Comparison);
            }

            // The offsets found earlier no longer hold after the replacements.
            _matchStart = -1;
            MessageBox.Show(this, "Заменено: " + count, Title);
        }
    }
}

// A replacement of the AvalonEdit text editor control written for this editor:
// a completion list shown near the caret; Enter, Tab or a double click completes, Escape closes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    /// <summary>
    /// AvalonEdit's ICompletionData also has Image and Priority members. This interface has only
    /// these four, so entries need not provide them.
    /// </summary>
    public interface ICompletionData
    {
        string Text { get; }
        object Content { get; }
        object Description { get; }
        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }

    public class CompletionList : ListBox
    {
        public CompletionList()
        {
            ItemsSource = CompletionData;
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding(nameof(ICompletionData.Content)));
            content.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(ICompletionData.Description)));
            ItemTemplate = new DataTemplate { VisualTree = content };
        }

        public IList<ICompletionData> CompletionData { get; } = new ObservableCollection<ICompletionData>();
    }

    public class CompletionWindow : Window
    {
        private readonly TextArea _textArea;
        private readonly int _startOffset;

        public CompletionWindow(TextArea textArea)
        {
            _textArea = textArea;
            _startOffset = textArea.Caret.Offset;
            CompletionList = new CompletionList();
            Content = CompletionList;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.Height;
            MaxHeight = 300;
            Owner = GetWindow(textArea);
            CompletionList.MouseDoubleClick += delegate { Complete(EventArgs.Empty); };
            PreviewKeyDown += OnPreviewKeyDown;
        }

        public CompletionList CompletionList { get; }

        public new void Show()
        {
            var textBox = _textArea.TextBox;
            var source = PresentationSource.FromVisual(textBox);
            if (source != null)
            {
                var caret = textBox.GetRectFromCharacterIndex(textBox.CaretIndex);
                var point = source.CompositionTarget.TransformFromDevice.Transform(textBox.PointToScreen(caret.BottomLeft));
                Left = point.X;
                Top = point.Y;
            }
            CompletionList.SelectedIndex = 0;
            _textArea.PreviewKeyDown += OnPreviewKeyDown;
            _textArea.Caret.PositionChanged += CaretOnPositionChanged;
            _textArea.LostKeyboardFocus += TextAreaOnLostKeyboardFocus;
            base.Show();
        }

        protected override void OnClosed(EventArgs e)
        {
            _textArea.PreviewKeyDown -= OnPreviewKeyDown;
            _textArea.Caret.PositionChanged -= CaretOnPositionChanged;
            _textArea.LostKeyboardFocus -= TextAreaOnLostKeyboardFocus;
            base.OnClosed(e);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var list = CompletionList;
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;
                case Key.Enter:
                case Key.Tab:
                    Complete(e);
                    break;
                case Key.Up:
                case Key.Down:
                case Key.PageUp:
                case Key.PageDown:
                    var step = e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : e.Key == Key.PageUp ? -10 : 10;
                    list.SelectedIndex = Math.Max(0, Math.Min(list.Items.Count - 1, list.SelectedIndex + step));
                    list.ScrollIntoView(list.SelectedItem);
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        /// <summary>Follows the text typed since the window opened: selects the first item starting with it, closes when the caret leaves it or no item starts with it.</summary>
        private void CaretOnPositionChanged(object sender, EventArgs e)
        {
            var caret = _textArea.Caret.Offset;
            var text = _textArea.Document.Text;
            if (caret < _startOffset || caret > text.Length)
            {
                Close();
                return;
            }
            var typed = text.Substring(_startOffset, caret - _startOffset);
            // The typed text only moves the selection to the first entry that starts with it, and
            // every entry stays in the list. AvalonEdit's CompletionList, when filtering, instead
            // hides the entries that do not match.
            var match = CompletionList.CompletionData.FirstOrDefault(d => d.Text.StartsWith(typed, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                CompletionList.SelectedItem = match;
                CompletionList.ScrollIntoView(match);
            }
            else
            {
                Close();
            }
        }

        private void TextAreaOnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // no new focus while the windows switch activation, e.g. on a click into the list
            if (e.NewFocus is DependencyObject focus && GetWindow(focus) != this)
            {
                Close();
            }
        }

        private void Complete(EventArgs e)
        {
            if (CompletionList.SelectedItem is ICompletionData data)
            {
                var length = Math.Max(0, _textArea.Caret.Offset - _startOffset);
                Close();
                data.Complete(_textArea, new TextSegment(_startOffset, length), e);
                _textArea.Focus();
            }
            else
            {
                Close();
            }
        }
    }
}

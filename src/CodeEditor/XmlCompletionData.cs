/*
 * One entry of the XML code completion list: an element name, an attribute or an attribute value,
 * with its description. Choosing it replaces the typed part with the entry; an attribute is put in
 * as name="" with the caret between the quotes.
 */
using System;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace CellReport.Editor.CodeEditor
{
    public enum XmlCompletionDataType
    {
        Element,
        Attribute,
        AttributeValue
    }

    public class XmlCompletionData : ICompletionData
    {
        private readonly Func<XmlCompletionData, object> _getContent;

        public XmlCompletionData(string text, string description, XmlCompletionDataType type, Func<XmlCompletionData, object> getContent = null)
        {
            Text = text;
            Description = description;
            Type = type;
            _getContent = getContent;
        }

        #region ========  Properties  ========

        public string Text { get; }

        public object Description { get; }

        public XmlCompletionDataType Type { get; }

        public object Content => _getContent != null ? _getContent(this) : Text;

        #endregion

        #region ========  Methods  ========

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            string insertion = Type == XmlCompletionDataType.Attribute ? $"{Text}=\"\"" : Text;
            textArea.Document.Replace(completionSegment.Offset, completionSegment.Length, insertion);
            textArea.Caret.Offset = completionSegment.Offset + insertion.Length - (Type == XmlCompletionDataType.Attribute ? 1 : 0);
        }

        #endregion
    }
}

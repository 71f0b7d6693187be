/*
 * Checks the template editor's XML completion against the shipped schema. The static constructor
 * parses Schema.xsd once into XmlCodeCompleteHelper.XsdInformation, which is the shared state
 * every lookup here reads. Each test gives XmlParser the text up to the caret, and XmlParser
 * reduces it to an element path, the active attribute or the active tag text.
 * XmlCodeCompleteHelper then maps that path to the child elements or attributes the schema allows.
 * The last test checks when a typed '>' names an element whose end tag could be added.
 */
using System.Linq;
using CellReport.Editor.CodeEditor;
using CellReport.Editor.CodeEditor.XHelper;
using Xunit;

namespace CellReport.Editor.Tests
{
    public class CodeCompletionTests
    {
        /// <summary>
        /// XsdInformation is static, and the helper's lookups read it, so it has to be set before
        /// any test in this class runs; the static constructor does it once rather than once per
        /// test.
        /// </summary>
        static CodeCompletionTests()
        {
            XmlCodeCompleteHelper.XsdInformation = XsdParser.AnalyseSchema(SchemaFile.Load());
        }

        /// <summary>
        /// Assert.Equal compares the two sequences item by item, so the offered names must come in
        /// this exact order. A self-closed Row before the caret leaves Template as the open parent.
        /// A CollectionContent nested in another offers the same list as the outer one.
        /// </summary>
        [Theory]
        [InlineData("", "Template")]
        [InlineData("<Template>\n  <Row Index=\"0\" />\n  ", "Columns Row Sections Styles Expressions")]
        [InlineData("<Template>\n  <Styles>\n    <TextContentStyle ID=\"a\">\n      ", "Font Alignment")]
        [InlineData("<Template><Row Index=\"0\"><Cell Index=\"0\"><CollectionContent>",
            "TextContent DecimalContent DateTimeContent BarCodeContent ImageContent ActionContent CollectionContent Param")]
        [InlineData("<Template><Row Index=\"0\"><Cell Index=\"0\"><CollectionContent><CollectionContent>",
            "TextContent DecimalContent DateTimeContent BarCodeContent ImageContent ActionContent CollectionContent Param")]
        public void ElementsOfferedAreTheChildrenOfTheElementOpenAtTheCaret(string textBeforeCaret, string expected)
        {
            // Only elements still open at the end of the text form the path. A self-closed tag
            // such as <Row Index="0" /> adds nothing to it.
            var path = XmlParser.GetParentElementPath(textBeforeCaret);

            var offered = XmlCodeCompleteHelper.ProvidePossibleElementsAutocomplete(path).Select(e => e.Item1);

            Assert.Equal(expected.Split(' '), offered);
        }

        [Fact]
        public void AttributesOfferedAreThoseOfTheElementBeingTyped()
        {
            var text = "<Template>\n  <Row Index=\"0\">\n    <Cell ";

            // The caret sits at the end of the text, inside the unfinished Cell start tag, so the
            // path leads to Cell under Row under Template.
            var attributes = XmlCodeCompleteHelper.GetAttributesByPath(XmlParser.GetActiveElementStartPath(text, text.Length));

            Assert.Equal(new[] { "Index", "Style", "RowSpan", "ColSpan" }, attributes.Select(a => a.Name));
            text = "<Template><Row ";
            // DataType carries the schema's type name for the attribute, here the XSD type boolean
            // for Row's AutoFit.
            Assert.Equal("boolean", XmlCodeCompleteHelper.GetAttributesByPath(XmlParser.GetActiveElementStartPath(text, text.Length))
                .Single(a => a.Name == "AutoFit").DataType);
        }

        [Fact]
        public void CaretInsideAnAttributeValueNamesThatAttribute()
        {
            // The caret follows a value that is still open, with its quote not yet closed. So both
            // the attribute name and the tag text up to the caret are found.
            var text = "<Template><Row Index=\"0\"><Cell Style=\"Но";

            Assert.Equal("Style", XmlParser.GetActiveAttributeName(text, text.Length));
            Assert.Equal("<Cell Style=\"Но", XmlParser.GetActiveElementText(text, text.Length));
            // After the closing quote and a space, the caret is outside any value, so no attribute
            // name comes back.
            Assert.Null(XmlParser.GetActiveAttributeName(text + "\" ", text.Length + 2));
            // A caret in the text between tags is outside every tag, so no tag text and no path
            // are returned.
            Assert.Null(XmlParser.GetActiveElementText("<Template>text", 13));
            Assert.Null(XmlParser.GetActiveElementStartPath("<Template>text", 13));
        }

        [Fact]
        public void TypedGreaterThanClosesOnlyAnOpenStartTag()
        {
            // The text has 24 characters, so caret 24 is just after the '>' that ends the Row
            // start tag, and Row is returned.
            Assert.Equal("Row", XmlParser.GetElementAtCursor("<Template><Row Index=\"0\">", 24));
            // In each of these texts the caret is one character before the final '>', and that '>'
            // ends an end tag, a self-closed tag or a comment, so no element name is given.
            Assert.True(string.IsNullOrEmpty(XmlParser.GetElementAtCursor("<Template></Row>", 15)));
            Assert.True(string.IsNullOrEmpty(XmlParser.GetElementAtCursor("<Template><Row/>", 15)));
            Assert.True(string.IsNullOrEmpty(XmlParser.GetElementAtCursor("<Template><!-- a -->", 19)));

            // Position 4 is the '>' of the first <Row>. It counts as closed only when its own
            // matching end tag follows. In the last case the </Row> belongs to the inner Row, so
            // the outer one is not closed.
            Assert.True(XmlParser.IsClosingElement("<Row>\n</Row>", 4, "Row"));
            Assert.False(XmlParser.IsClosingElement("<Row>\n<Cell/>", 4, "Row"));
            Assert.False(XmlParser.IsClosingElement("<Row><Row></Row>", 4, "Row"));
        }
    }
}

/*
 * Sets up an AvalonEdit editor for editing report templates as XML, with schema-driven completion,
 * tag auto-closing, folding and live validation. ApplyTo must run first. It reads Schema.xsd from
 * the executing assembly's folder, compiles it, and turns it into element and attribute
 * information through XsdParser. It stores that information and the editor in static fields that
 * every handler reads, starts two two-second DispatcherTimers (folding refresh and schema
 * validation) and subscribes the keyboard and text handlers. Typing '<' or a space opens element
 * or attribute lists, '>' inserts a matching closing tag, '/' before '>' removes it again, and
 * Ctrl+Space offers attribute values, some drawn from the current CellManager's styles and
 * expressions.
 */
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Editor.CodeEditor.XHelper;
using CellReport.Editor.ViewModel;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Indentation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using CellManager = CellReport.Core.CellManager;
using System.Reflection;

namespace CellReport.Editor.CodeEditor
{
    /// <summary>
    /// All state is static, so the class serves one editor at a time. Handlers attached to an
    /// earlier editor read the TextEditor and XsdInformation set by the latest ApplyTo call, not
    /// their event sender.
    /// </summary>
    public class XmlCodeCompleteHelper
    {
        /// <summary>
        /// Source of the text and caret offset for every handler and completion window; set by
        /// ApplyTo.
        /// </summary>
        public static TextEditor TextEditor;

        /// <summary>
        /// Per-element schema data searched by XPathLikeKey in GetElementsByPath and
        /// GetAttributesByPath; it is null until ApplyTo has analysed the schema.
        /// </summary>
        public static List<XsdElementInformation> XsdInformation { get; set; }
        /// <summary>
        /// Kept in a static field, unlike the folding timer, which lives only in a local variable
        /// of ApplyTo.
        /// </summary>
        public static DispatcherTimer ErrorsFoundTimer;
        /// <summary>
        /// Manager built from the most recent editor text that passed schema validation; Ctrl+Space
        /// uses it ahead of EditorModel.State.Manager so suggestions follow the text being edited.
        /// </summary>
        public static CellManager TempManager;
        public static void ApplyTo(TextEditor textEditor)
        {
            // Cleared so Ctrl+Space falls back to EditorModel.State.Manager until the first
            // validation tick on the new editor succeeds.
            TempManager = null;
            TextEditor = textEditor;
            TextEditor.ShowLineNumbers = true;
            TextEditor.Options.HighlightCurrentLine = true;
            TextEditor.Options.IndentationSize = 2;
 
            // Resolved against the assembly's location rather than the working directory; if the
            // file is missing, File.ReadAllText throws and ApplyTo stops before any timer or
            // handler is attached.
            string xsdFileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Schema.xsd");

            XmlSchemaSet schemas = new XmlSchemaSet();
            schemas.Add("", XmlReader.Create(new StringReader(File.ReadAllText(xsdFileName))));
            
            // Compiling here surfaces schema errors at setup and prepares the set before it is
            // analysed and reused by every validation tick below.
            schemas.Compile();

            XsdInformation = XsdParser.AnalyseSchema(schemas);

            var foldingStrategy = new XmlFoldingStrategy();
            textEditor.TextArea.IndentationStrategy = new DefaultIndentationStrategy();
            // Foldings are recalculated only by the timer below, so collapsible regions can lag
            // edits by up to two seconds.
            var foldingManager = FoldingManager.Install(textEditor.TextArea);

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // The timer runs on the UI dispatcher, so the folding update can read the document
            // without cross-thread access.
            timer.Tick += delegate { foldingStrategy.UpdateFoldings(foldingManager, textEditor.Document); };
            timer.Start();

            ErrorsFoundTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            ErrorsFoundTimer.Tick += delegate 
                 { 
                    // Validation runs only in code mode; the error list is cleared at the start of
                    // each tick so it reflects only the current text.
                    if(EditorModel.IsCodeMode)
                    {
                        EditorModel.CodeErrors.Clear();
                        try
                        {
                            // SetLineInfo keeps line and column data on the parsed nodes, so
                            // schema errors reported below carry a LineNumber and LinePosition.
                            // Malformed XML throws here and lands in the catch.
                            XDocument document = XDocument.Parse(TextEditor.Text, LoadOptions.SetLineInfo);
                            bool hasErrors = false;
                            // Because a handler is passed, Validate reports problems through the
                            // callback instead of throwing. Severity is not checked, so warnings
                            // also set hasErrors and add entries.
                            document.Validate(schemas, (o, eventArgs) =>
                            {
                              hasErrors = true;
                              EditorModel.CodeErrors.Add(new SchemaError()
                                {
                                    Message = eventArgs.Message,
                                    LineNumber = eventArgs.Exception.LineNumber,
                                      LinePosition = eventArgs.Exception.LinePosition
                                });
                            });
                            // Only schema-valid text replaces TempManager; after an invalid edit
                            // the previous manager stays, so completions keep offering styles and
                            // expressions from the last valid version.
                            if(!hasErrors) 
                            {
                                CellTemplate tempTemplate = new CellTemplate();
                                // Exceptions from loading the template are caught below and shown
                                // as a code error.
                                tempTemplate.LoadFromXml(TextEditor.Text);
                                TempManager = tempTemplate.Manager;
                            } 
                        }
                        catch(Exception ex) 
                        {
                             // Parse and load failures are recorded with the message only, leaving
                             // the line and position unset.
                             EditorModel.CodeErrors.Add(new SchemaError()
                                {
                                    Message = ex.Message
                                });
                        }
                    }
                    };
            ErrorsFoundTimer.Start();

            // TextEditorOnTextChanged is subscribed both here and to caret movement below.
            textEditor.TextChanged += TextEditorOnTextChanged;
            textEditor.TextArea.TextEntered += TextAreaOnTextEntered;
            textEditor.TextArea.KeyDown += TextAreaOnKeyDown;
            textEditor.TextArea.Caret.PositionChanged += TextEditorOnTextChanged;
        }

        /// <summary>
        /// Handles Ctrl+Space to offer values for the attribute the caret is in. It finds the
        /// start-tag path and the attribute name at the caret. Schema booleans get true/false;
        /// otherwise the attribute name, and usually the element name, choose a fixed list or one
        /// built from the manager. Pairs with no matching case open nothing, yet the key press is
        /// still consumed.
        /// </summary>
        private static void TextAreaOnKeyDown(object sender, KeyEventArgs e)
        {
            // Chosen before the key is checked, so it is evaluated on every key press.
            var manager = TempManager??EditorModel.State.Manager;
            if (e.Key == Key.Space && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Marking the event handled stops the editor from inserting the space that
                // Ctrl+Space would otherwise type.
                e.Handled = true;

                var path = XmlParser.GetActiveElementStartPath(TextEditor.Text, TextEditor.CaretOffset);
                if (path != null)
                {
                    var attribute = XmlParser.GetActiveAttributeName(TextEditor.Text, TextEditor.CaretOffset);
                    if (attribute != null)
                    {
                        // The name match is case-sensitive, and the null-conditional returns null
                        // when the schema has no entry for this path, which then skips the boolean
                        // shortcut.
                        var attr = GetAttributesByPath(path)?.FirstOrDefault(a => a.Name == attribute);

                        // The schema type is compared case-insensitively, so "Boolean" and
                        // "boolean" both give the true/false list.
                        if (attr != null && attr.DataType.ToLower() == "boolean")
                        {
                            InvokeCompletionWindow(new List<Tuple<string, string>> { new Tuple<string, string>("true", string.Empty), new Tuple<string, string>("false", string.Empty) }, XmlCompletionDataType.AttributeValue);
                            return;
                        }

                        var elementName = path.Elements.Last().Name;
                        // For a path Report/TextContent/Param, elementName is "Param" and
                        // parentElementName is "TextContent"; with a single element the parent is
                        // null.
                        var parentElementName = path.Elements.Count >= 2 ? path.Elements[path.Elements.Count - 2].Name : null;
                        switch (attribute)
                        {
                            case "Style":
                                switch (elementName)
                                {
                                    case "Cell":
                                        // OfType also matches subclasses of CellStyle; every entry
                                        // is offered by ID with an empty description.
                                        InvokeCompletionWindow(manager.GetStyles().OfType<CellStyle>().Select((s) => new Tuple<string, string>(s.ID, string.Empty)).ToList(), XmlCompletionDataType.AttributeValue);
                                        break;
                                    case "TextContent":
                                        // OfType admits subclasses, so the exact-type filter keeps
                                        // only plain TextContentStyle instances; the decimal and
                                        // date-time branches below have no such filter.
                                        InvokeCompletionWindow(
                                            manager.GetStyles()
                                                    .OfType<TextContentStyle>()
                                                    .Where(s => s.GetType() == typeof(TextContentStyle))
                                                    .Select(s => new Tuple<string, string>(s.ID, s.Font.Family))
                                                    .ToList(), XmlCompletionDataType.AttributeValue);
                                        break;
                                    case "DecimalContent":
                                        InvokeCompletionWindow(
                                            manager.GetStyles()
                                                    .OfType<DecimalContentStyle>()
                                                    .Select(s => new Tuple<string, string>(s.ID, s.Font.Family))
                                                    .ToList(), XmlCompletionDataType.AttributeValue);
                                        break;
                                    case "DateTimeContent":

                                        InvokeCompletionWindow(
                                            manager.GetStyles()
                                                    .OfType<DateTimeContentStyle>()
                                                    .Select(s => new Tuple<string, string>(s.ID, s.Font.Family))
                                                    .ToList(), XmlCompletionDataType.AttributeValue);
                                        break;

                                    // On a Border element, Style offers line styles rather than
                                    // style IDs from the manager.
                                    case "Border":
                                        InvokeCompletionWindow(new List<Tuple<string, string>>()
                                        {
                                            new Tuple<string, string>("None",string.Empty),
                                            new Tuple<string, string>("Solid",string.Empty),
                                            new Tuple<string, string>("Dash",string.Empty),
                                            new Tuple<string, string>("Dot",string.Empty),
                                            new Tuple<string, string>("DashDot",string.Empty),
                                            new Tuple<string, string>("DashDotDot",string.Empty)

                                        }, XmlCompletionDataType.AttributeValue);
                                        break;

                                }
                                break;
                            case "Position":
                                if (elementName == "Padding" || elementName == "Border")
                                {
                                    InvokeCompletionWindow(new List<Tuple<string, string>> {
                                        new Tuple<string, string>("All", string.Empty),
                                        new Tuple<string, string>("Top", string.Empty),
                                        new Tuple<string, string>("Left", string.Empty),
                                        new Tuple<string, string>("Right", string.Empty),
                                        new Tuple<string, string>("Bottom", string.Empty)},
                                        XmlCompletionDataType.AttributeValue);
                                }
                                break;
                            case "Family":
                                if (elementName == "Font")
                                {
                                    // Each system font name becomes an entry, and the content
                                    // callback renders the name in its own font as a preview.
                                    InvokeCompletionWindow(Fonts.SystemFontFamilies.Select(f => new Tuple<string, string>(f.ToString(), string.Empty)).ToList(), XmlCompletionDataType.AttributeValue, (data) =>
                                    {
                                        return new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Children =
                                        {
                                            new TextBlock { Text = data.Text, FontFamily = new FontFamily(data.Text) }
                                        }
                                        };
                                    });
                                }
                                break;

                            case "Horizontal":
                                if (elementName == "Alignment")
                                {
                                    InvokeCompletionWindow(new List<Tuple<string, string>> {
                                        new Tuple<string, string>("Left", string.Empty),
                                        new Tuple<string, string>("Center", string.Empty),
                                        new Tuple<string, string>("Right", string.Empty),
                                        new Tuple<string, string>("Justify", string.Empty)}, XmlCompletionDataType.AttributeValue);
                                }
                                break;
                            case "Vertical":
                                if (elementName == "Alignment")
                                {
                                    InvokeCompletionWindow(new List<Tuple<string, string>> {
                                        new Tuple<string, string>("Top", string.Empty),
                                        new Tuple<string, string>("Middle", string.Empty),
                                        new Tuple<string, string>("Center", string.Empty),
                                        new Tuple<string, string>("Bottom", string.Empty)}, XmlCompletionDataType.AttributeValue);
                                }
                                break;
                            case "Direction":
                                if (elementName == "TextContentStyle" || elementName == "DecimalContentStyle" || elementName == "DateTimeContentStyle")
                                {
                                    InvokeCompletionWindow(new List<Tuple<string, string>>
                                    {
                                        new Tuple<string, string>("LeftToRight", string.Empty),
                                        new Tuple<string, string>("TopToDown", string.Empty)
                                    }, XmlCompletionDataType.AttributeValue);
                                }
                                break;
                            case "Color":
                                if (elementName == "CellStyle" || elementName == "Border" || elementName == "TextContentStyle" || elementName == "DecimalContentStyle" || elementName == "DateTimeContentStyle" || elementName == "LineContentStyle")
                                {
                                    // The names of the public static properties of Colors form the
                                    // list; the callback turns each name into a brush through
                                    // BrushConverter to draw a 10x10 swatch beside it.
                                    InvokeCompletionWindow(typeof(Colors)
                                        .GetProperties(BindingFlags.Static | BindingFlags.Public)
                                        .Select(p => new Tuple<string, string>(p.Name, string.Empty))
                                        .ToList(), XmlCompletionDataType.AttributeValue, (data) =>
                                        {
                                            return new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Children =
                                                {
                                                    new Rectangle { Width = 10, Height = 10, Fill = (SolidColorBrush)new BrushConverter().ConvertFromString(data.Text) },
                                                    new TextBlock { Text = data.Text, Margin = new Thickness(10, 0, 0, 0) }
                                                }
                                            };
                                        });
                                }
                                break;
                            case "Format":
                                if (elementName == "Param")
                                {
                                    // Fixed format strings, offered as given; the "|" suffixed
                                    // entries are listed as complete values.
                                    InvokeCompletionWindow(new List<Tuple<string, string>> {
                                        new Tuple<string, string>("currencyString", string.Empty),
                                        new Tuple<string, string>("currencyString|RUR", string.Empty),
                                        new Tuple<string, string>("currencyString|UAH", string.Empty),
                                        new Tuple<string, string>("currencyString|KZT", string.Empty),
                                        new Tuple<string, string>("currencyString|TJS", string.Empty),
                                        new Tuple<string, string>("currencyString|USD", string.Empty),
                                        new Tuple<string, string>("currencyString|EUR", string.Empty),
                                        new Tuple<string, string>("numberString", string.Empty),
                                        new Tuple<string, string>("#0", string.Empty),
                                        new Tuple<string, string>("00", string.Empty),
                                        new Tuple<string, string>("#,##0.000", string.Empty),
                                        new Tuple<string, string>("#,##0.00", string.Empty),
                                        new Tuple<string, string>("#,##0.0", string.Empty),
                                        new Tuple<string, string>("dd.MM.yyyy",string.Empty),
                                        new Tuple<string, string>("dd.MM.yyyy HH:mm",string.Empty),
                                        new Tuple<string, string>("dd.MM.yyyy HH:mm:ss",string.Empty),

                                    }, XmlCompletionDataType.AttributeValue);
                                }
                                break;
                            case "Target":
                                if (elementName == "Param")
                                {
                                    // Shared style targets, adjusted below by the Param's parent
                                    // element.
                                    List<Tuple<string, string>> targetList = new List<Tuple<string, string>> {
                                        new Tuple<string, string>("Style.Color", string.Empty),
                                        new Tuple<string, string>("Style.Font.Family", string.Empty),
                                        new Tuple<string, string>("Style.Font.Size", string.Empty),
                                        new Tuple<string, string>("Style.Font.Style", string.Empty),
                                        new Tuple<string, string>("Style.HAlignment", string.Empty),
                                        new Tuple<string, string>("Style.VAlignment", string.Empty),
                                        new Tuple<string, string>("Style.Direction", string.Empty),
                                        new Tuple<string, string>("Style.Angle", string.Empty),

                                        };

                                    // TextContent adds "Text" in front (9 entries); DecimalContent
                                    // adds "Value" in front and three style targets at the end
                                    // (12); DateTimeContent adds "Value" and two (11).
                                    // BarCodeContent and ImageContent replace the list entirely,
                                    // and other parents keep the 8 shared entries.
                                    switch (parentElementName)
                                    {
                                        case "TextContent":
                                            targetList.Insert(0, new Tuple<string, string>("Text", string.Empty));
                                            break;
                                        case "DecimalContent":
                                            targetList.Insert(0, new Tuple<string, string>("Value", string.Empty));
                                            targetList.AddRange(new[] { new Tuple<string, string>("Style.Format", string.Empty),
                                                                    new Tuple<string, string>("Style.Culture", string.Empty),
                                                                    new Tuple<string, string>("Style.NegativeColor", string.Empty)}); break;
                                        case "DateTimeContent":
                                            targetList.Insert(0, new Tuple<string, string>("Value", string.Empty));
                                            targetList.AddRange(new[] { new Tuple<string, string>("Style.Format", string.Empty),
                                                                    new Tuple<string, string>("Style.Culture", string.Empty)});
                                            break;
                                        case "BarCodeContent":
                                            targetList = new List<Tuple<string, string>>
                                            { new Tuple<string, string>("Type", string.Empty),
                                            new Tuple<string, string>("Code", string.Empty),
                                        };
                                            break;
                                        case "ImageContent":
                                            targetList = new List<Tuple<string, string>> { new Tuple<string, string>("Uri", string.Empty) };

                                            break;
                                    }

                                    InvokeCompletionWindow(targetList, XmlCompletionDataType.AttributeValue);
                                }
                                break;
                            case "Type":
                                if (elementName == "Param")
                                {
                                    InvokeCompletionWindow(new List<Tuple<string, string>> {
                                        new Tuple<string, string>("DateTime", string.Empty),
                                        new Tuple<string, string>("Decimal", string.Empty),
                                        }, XmlCompletionDataType.AttributeValue);
                                }
                                break;
                            case "Expression":
                                if (elementName == "Param")
                                {
                                    // Each expression is offered by ID, with its runtime type name
                                    // as the description.
                                    InvokeCompletionWindow(manager.GetExpressions().Select(x => new Tuple<string, string>(x.ID, x.GetType().Name)).ToList(), XmlCompletionDataType.AttributeValue);
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the typed text is in the document, so the caret sits just past the typed
        /// character and offset - 1 points at it. Parser or lookup exceptions are swallowed so
        /// typing carries on.
        /// </summary>
        private static void TextAreaOnTextEntered(object sender, TextCompositionEventArgs textCompositionEventArgs)
        {
            try
            {
                switch (textCompositionEventArgs.Text)
                {
                    case ">": //autoinsert closing tag
                        {
                            var offset = TextEditor.CaretOffset;
                            // Reads the element name of the tag that the just-typed '>' ends.
                            var elementStartPath = XmlParser.GetElementAtCursor(TextEditor.Text, offset - 1);
                            // Skips empty names, comments ("!--") and closing tags, so typing the
                            // '>' of "</Cell>" or "<!-->" inserts nothing.
                            if (!string.IsNullOrWhiteSpace(elementStartPath) && "!--" != elementStartPath && !XmlParser.IsClosingElement(TextEditor.Text, offset - 1, elementStartPath))
                            {
                                var completionTag = $"</{elementStartPath}>";
                                // Looks at up to the tag length plus 50 characters after the
                                // caret, with leading whitespace trimmed; if the closing tag is
                                // already there it is not inserted again. For example, typing '>'
                                // in "<Cell" followed by "  </Cell>" inserts nothing.
                                if (!TextEditor.Text.Substring(offset, Math.Max(0, Math.Min(offset + completionTag.Length + 50, TextEditor.Text.Length) - offset)).TrimStart().StartsWith(completionTag))
                                {
                                    TextEditor.TextArea.Document.Insert(offset, completionTag);
                                    // Restoring the offset leaves the caret between the new start
                                    // tag and the inserted closing tag.
                                    TextEditor.CaretOffset = offset;
                                }
                            }
                            break;
                        }
                    // Typing '/' just before a '>' turns a start tag into a self-closing one, so
                    // the closing tag auto-inserted after it is removed. The length check ensures
                    // characters follow the '>'.
                    case "/":
                        {
                            var offset = TextEditor.CaretOffset;
                            if (TextEditor.Text.Length > offset + 2 && TextEditor.Text[offset] == '>')
                            {
                                // offset - 1 is the '/' just typed, so the name read is that of
                                // the tag being closed.
                                var elementStartPath = XmlParser.GetElementAtCursor(TextEditor.Text, offset - 1);

                                if (!string.IsNullOrWhiteSpace(elementStartPath))
                                {
                                    var completionTag = $"</{elementStartPath}>";

                                    // Skips whitespace after the '>' and examines only the first
                                    // non-whitespace character: the closing tag is removed if it
                                    // starts there, and the scan stops either way. The bound keeps
                                    // Substring inside the text.
                                    for (int i = offset + 1; i < TextEditor.Text.Length - completionTag.Length + 1; i++)
                                    {
                                        if (!char.IsWhiteSpace(TextEditor.Text[i]))
                                        {
                                            if (TextEditor.Text.Substring(i, completionTag.Length) == completionTag)
                                            {
                                                TextEditor.Document.Remove(i, completionTag.Length);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }

                            break;
                        }
                    case "<":
                        // Only the text before the caret is parsed to find the enclosing element,
                        // whose schema children are then offered as tags.
                        InvokeCompletionWindow(ProvidePossibleElementsAutocomplete(XmlParser.GetParentElementPath(TextEditor.Text.Substring(0, TextEditor.CaretOffset))), XmlCompletionDataType.Element);
                        break;
                    case " ":
                        // A space inside an attribute value is ignored; elsewhere in a start tag,
                        // the attributes not yet present on that tag are offered.
                        if (XmlParser.GetActiveAttributeName(TextEditor.Text, TextEditor.CaretOffset) == null)
                        {
                            InvokeCompletionWindow(ProvidePossibleAttributesAutocomplete(XmlParser.GetActiveElementStartPath(TextEditor.Text, TextEditor.CaretOffset)), XmlCompletionDataType.Attribute);
                        }
                        break;
                }
            }
            catch (Exception)
            {
                //do nothing
            }

            // Letters, digits and punctuation such as '/' pass through; a space, '<' or '>' is not
            // punctuation to char.IsPunctuation, so those events are marked handled.
            if (textCompositionEventArgs.Text.Length > 0)
            {
                char c = textCompositionEventArgs.Text[0];
                if (!char.IsLetterOrDigit(c) && !char.IsPunctuation(c))
                {
                    textCompositionEventArgs.Handled = true;
                }
            }
        }

        /// <summary>
        /// An empty path yields only the root element. Otherwise the key is built as "/" plus
        /// "/Name" per element, e.g. Report then Cell gives "//Report/Cell", and matched
        /// case-insensitively. The result is that entry's child elements, or null when there is no
        /// match or no root.
        /// </summary>
        public static List<XsdElementInformation> GetElementsByPath(XmlElementInformation path)
        {
            if (path.IsEmpty)
            {
                var rootElement = XsdInformation.FirstOrDefault(x => x.IsRoot);
                if (rootElement != null)
                {
                    return new List<XsdElementInformation>() { rootElement };
                }
            }
            else
            {
                var xpath = new StringBuilder();
                xpath.Append("/");

                foreach (var element in path.Elements)
                {
                    xpath.Append($"/{element.Name}");
                }

                return XsdInformation.FirstOrDefault(x => x.XPathLikeKey.ToLowerInvariant() == xpath.ToString().ToLowerInvariant())?.Elements;
            }

            return null;
        }

        public static List<Tuple<string, string>> ProvidePossibleElementsAutocomplete(XmlElementInformation path)
        {
            // Pairs each allowed child's name with its data type; a null lookup becomes an empty
            // list, so no completion window appears.
            return GetElementsByPath(path)?.Select(e => new Tuple<string, string>(e.Name, e.DataType)).ToList() ?? new List<Tuple<string, string>>();

        }

        /// <summary>
        /// Same key building and case-insensitive matching as GetElementsByPath, but it returns the
        /// attributes; an empty path gives the root's attributes, or null without a root.
        /// </summary>
        public static List<XsdAttributeInformation> GetAttributesByPath(XmlElementInformation path)
        {
            if (path.IsEmpty)
            {
                var rootElement = XsdInformation.FirstOrDefault(x => x.IsRoot);

                return rootElement?.Attributes;
            }
            else
            {
                var xpath = new StringBuilder();
                xpath.Append("/");

                foreach (var element in path.Elements)
                {
                    xpath.Append("/" + element.Name);
                }

                return XsdInformation.FirstOrDefault(x => x.XPathLikeKey.ToLowerInvariant() == xpath.ToString().ToLowerInvariant())?.Attributes;
            }
        }

        /// <summary>
        /// Lists schema attributes of the element at the caret, leaving out ones already written in
        /// its start tag. Reading those attributes requires parsing the unfinished tag text. Each
        /// entry pairs the attribute name with its schema data type.
        /// </summary>
        public static List<Tuple<string, string>> ProvidePossibleAttributesAutocomplete(XmlElementInformation path)
        {
            var resultList = new List<Tuple<string, string>>();

            XElement xElement = null;

            var elementText = XmlParser.GetActiveElementText(TextEditor.Text, TextEditor.CaretOffset);
            if (elementText != null)
            {
                // The partial tag is closed so it parses on its own: "<Font Family=\"Arial\" "
                // gets "/>" appended, while text already ending in "/" only needs ">". An
                // unfinished attribute makes XElement.Parse throw to the caller.
                if (elementText.EndsWith("/"))
                {
                    elementText += ">";
                }
                else
                {
                    elementText += "/>";
                }

                xElement = XElement.Parse(elementText);
            }

            var xsdAttributesInformation = GetAttributesByPath(path);
            if (xsdAttributesInformation != null)
                foreach (var xsdInformationAttribute in xsdAttributesInformation)
                {
                    // When no tag text was found, every schema attribute is offered; otherwise
                    // names already present are filtered out by an unqualified name comparison.
                    if (xElement == null || xElement.Attributes().All(a => a.Name != xsdInformationAttribute.Name))
                    {
                        resultList.Add(new Tuple<string, string>(xsdInformationAttribute.Name, xsdInformationAttribute.DataType));
                    }
                }

            return resultList;
        }

        /// <summary>
        /// Opens a 300-wide completion window at the caret and fills it with one XmlCompletionData
        /// per (text, description) pair. The optional getContent callback is passed to every entry
        /// for custom rendering, such as font or colour previews. An empty list creates the window
        /// but never shows it.
        /// </summary>
        private static void InvokeCompletionWindow(List<Tuple<string, string>> elementAutocompleteList,
            XmlCompletionDataType type, Func<XmlCompletionData, object> getContent = null)
        {
            var completionWindow = new CompletionWindow(TextEditor.TextArea)
            {
                Width = 300
            };

            var data = completionWindow.CompletionList.CompletionData;
            if (elementAutocompleteList.Any())
            {
                foreach (var elementAutocomplete in elementAutocompleteList)
                {
                    data.Add(new XmlCompletionData(elementAutocomplete.Item1, elementAutocomplete.Item2, type, getContent));
                }

                completionWindow.Show();

                // Drops the local reference once the window closes.
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
            }
        }
        /// <summary>
        /// Has an empty body, so the text-change and caret-move subscriptions made in ApplyTo have
        /// no effect here.
        /// </summary>
        private static void TextEditorOnTextChanged(object sender, EventArgs eventArgs)
        {
        }
    }
}

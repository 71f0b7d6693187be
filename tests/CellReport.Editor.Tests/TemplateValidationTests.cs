/*
 * Builds a template in memory that uses every content kind, cell and content styles, params, an
 * SQL expression, a resource and a section. It saves the template with CellTemplate.Save and
 * checks the XML against the shipped schema. It then loads that XML back and checks the style IDs.
 * The second test shows that an element the schema doesn't allow does produce errors, so an empty
 * error list is a real pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Core.Expressions;
using Xunit;

namespace CellReport.Editor.Tests
{
    public class TemplateValidationTests
    {
        [Fact]
        public void TemplateTheEditorWritesValidatesAgainstTheShippedSchema()
        {
            var manager = new CellManager();
            manager.AddExternalStyle(new ExternalStyle("file://DefaultStyles.xml"));
            manager.Properties.DocumentName = "Отчёт";
            manager.SetColumnMarkerForShow(1, "Показать");
            manager.SetAutoFitRow(1, true);
            var cellStyle = new CellStyle("White", new Borders(new Border(0.35f, "Black", LineStyle.Dash), Border.Empty, Border.Empty, Border.Empty), new Paddings(1)) { ID = "Рамка" };
            manager.AddStyle(cellStyle);
            manager.AddStyle(new TextContentStyle(HorizontalAlignment.Center, VerticalAlignment.Middle, new FontInfo("Arial", 12, FontStyle.Bold | FontStyle.Italic), "Black") { ID = "Текст" });
            manager.AddStyle(new DecimalContentStyle(HorizontalAlignment.Right, VerticalAlignment.Bottom, new FontInfo("Arial", 10, FontStyle.Regular), "Black", "Red", 0, "#,##0.00") { ID = "Число" });
            manager.AddStyle(new DateTimeContentStyle(HorizontalAlignment.Left, VerticalAlignment.Top, new FontInfo("Arial", 10, FontStyle.Regular), "Black", 90, "dd.MM.yyyy") { ID = "Дата", Culture = "ru-RU" });
            // The expression is parsed from XML and given the ID Сумма, which the param below
            // refers to through ExpressionID.
            manager.ReplaceExpression(BaseExpression.Parse(XElement.Parse("<SqlExpression ID=\"Сумма\" Query=\"select 1\"><Arg /></SqlExpression>")));

            var cell = manager.CreateCell(0, 0);
            cell.Style = cellStyle;
            var text = new TextContent(manager) { Text = "Заголовок", AutoSizeFont = true, StyleID = "Текст" };
            // The param targets Style.Font.Size of the text content and names the expression added
            // above, so the saved XML must carry that reference.
            text.AddParam(new Param(manager, text) { Name = "Шрифт.Размер", Target = "Style.Font.Size", Value = "14", Format = "#0", Type = "Decimal", ExpressionID = "Сумма" });
            cell.Content = text;
            var collection = new CollectionContent(manager, 2);
            collection.Add(new DecimalContent(manager) { Value = 12.5m, StyleID = "Число" });
            collection.Add(new DateTimeContent(manager) { Value = new DateTime(2020, 5, 17) });
            var merged = manager.CreateCell(1, 1);
            merged.Content = collection;
            // With RowSpan 1 and ColSpan 1, the cell at (1, 1) also covers (1, 2), (2, 1) and (2,
            // 2).
            merged.Span = new CellSpan { RowSpan = 1, ColSpan = 1 };
            manager.CreateCell(0, 1).Content = new BarCodeContent(manager, BarCodeType.Code128);
            var image = new ImageContent(manager);
            image.AddParam(new Param(manager, image) { Target = "Uri", Value = "resource://logo" });
            manager.CreateCell(0, 2).Content = image;
            manager.CreateCell(2, 0).Content = new ActionContent(manager) { Type = ActionType.File };
            manager.AddResource("logo", new byte[] { 1, 2, 3 });
            // The section covers columns 0 to 2 and rows 0 to 1, as its bounds are saved as
            // written here.
            manager.AddSection(new TemplateSection { Name = "Шапка", Left = 0, Top = 0, Right = 2, Bottom = 1 });

            var stream = new MemoryStream();
            new CellTemplate(manager).Save(stream, TemplateType.Default);
            // Save leaves the stream at its end. Without setting Position back to 0, ReadToEnd
            // would return an empty string and validation would fail.
            stream.Position = 0;
            var xml = new StreamReader(stream).ReadToEnd();

            Assert.Empty(SchemaFile.Validate(xml));
            var loaded = new CellTemplate();
            loaded.LoadFromXml(xml);
            // The IDs are compared in order. The four styles added with AddStyle come first, in
            // the order they were added, followed by two more IDs from the loaded template.
            Assert.Equal(new[] { "Рамка", "Текст", "Число", "Дата", "Заголовок", "Сумма" }, loaded.Manager.GetStyles().Select(s => s.ID));
        }

        [Fact]
        public void ElementTheTemplateDoesNotHaveIsAnError()
        {
            // The completion tests show that Template's children are Columns, Row, Sections,
            // Styles and Expressions, so Rows is not allowed and validation must report it.
            Assert.NotEmpty(SchemaFile.Validate("<Template><Rows /></Template>"));
        }
    }
}

/*
 * Writes small .xlsx workbooks with EPPlus and runs ExcelImporter.Import on them. It then checks
 * the CellManager that comes back: the sheet name, sizes, contents with their styles, merged spans
 * and border weights and line styles. Excel's 1-based rows and columns show up as 0-based indexes
 * in the manager, so sheet cell [1, 2] is read back with GetCell(0, 1). xUnit makes a new instance
 * for each test, so each test gets its own temporary file, and Dispose deletes that file
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Editor.Import;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Xunit;
using Border = CellReport.Core.Border;

namespace CellReport.Editor.Tests
{
    public class ExcelImporterTests : IDisposable
    {
        /// <summary>
        /// Naming the file with a new Guid keeps tests that run at the same time from writing to
        /// the same workbook.
        /// </summary>
        private readonly string _fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");

        public void Dispose() => File.Delete(_fileName);

        [Fact]
        public void ImportGivesCellsContentsStylesSpansBordersAndSizes()
        {
            using (var package = new ExcelPackage(new FileInfo(_fileName)))
            {
                var sheet = package.Workbook.Worksheets.Add("Отчёт");
                sheet.Cells[1, 1].Value = "Заголовок";
                sheet.Cells[1, 1].Style.Font.Bold = true;
                sheet.Cells[1, 1].Style.Font.Italic = true;
                sheet.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                sheet.Cells[1, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                sheet.Cells[1, 2].Value = 12.5;
                sheet.Cells[1, 2].Style.Numberformat.Format = "0.00";
                sheet.Cells[1, 3].Value = new DateTime(2020, 5, 17);
                sheet.Cells[1, 3].Style.Numberformat.Format = "mm-dd-yy";
                sheet.Cells[2, 1].Value = "Объединено";
                // A2:C3 covers two rows and three columns. The manager stores a span as the number
                // of cells beyond the first, so it expects ColSpan 3 − 1 = 2 and RowSpan 2 − 1 =
                // 1.
                sheet.Cells["A2:C3"].Merge = true;
                sheet.Cells[4, 4].Style.Border.Top.Style = ExcelBorderStyle.Thin;
                sheet.Cells[4, 4].Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
                sheet.Column(1).Width = 20;
                sheet.Row(4).Height = 30;
                package.Save();
            }

            var manager = ExcelImporter.Import(_fileName);

            Assert.Equal("Отчёт", manager.Properties.DocumentName);
            // D4, which has only borders, is the last used cell, so the grid is 4 by 4 even though
            // most of row 4 is empty.
            Assert.Equal(4, manager.RowsCount);
            Assert.Equal(4, manager.ColumnsCount);
            // The last argument is the precision in decimal places. The expected sizes equal 20 ×
            // 7 = 140 for the column width and 30 × 96 / 72 = 40 for the row height.
            Assert.Equal(140f, manager.GetColumnWidth(0), 2);
            Assert.Equal(40f, manager.GetRowHeight(3), 2);

            var title = manager.GetCell(0, 0);
            var text = Assert.IsType<TextContent>(title.Content);
            Assert.Equal("Заголовок", text.Text);
            var textStyle = Assert.IsType<TextContentStyle>(text.GetStyle());
            Assert.Equal(FontStyle.Bold | FontStyle.Italic, textStyle.Font.Style);
            Assert.Equal(HorizontalAlignment.Center, textStyle.HAlignment);
            // Excel's vertical Center is expected to come back as VerticalAlignment.Middle.
            Assert.Equal(VerticalAlignment.Middle, textStyle.VAlignment);

            var number = Assert.IsType<DecimalContent>(manager.GetCell(0, 1).Content);
            Assert.Equal(12.5m, number.Value);
            Assert.Equal("0.00", Assert.IsType<DecimalContentStyle>(number.GetStyle()).Format);

            var date = Assert.IsType<DateTimeContent>(manager.GetCell(0, 2).Content);
            Assert.Equal(new DateTime(2020, 5, 17), date.Value);
            Assert.Equal("mm-dd-yy", Assert.IsType<DateTimeContentStyle>(date.GetStyle()).Format);

            var merged = manager.GetCell(1, 0);
            Assert.Equal(2, merged.Span.ColSpan);
            Assert.Equal(1, merged.Span.RowSpan);
            // Each location inside a merged range gives the same Cell object, so C3, at (2, 2),
            // returns the cell that A2 holds.
            Assert.Same(merged, manager.GetCell(2, 2));

            var borders = manager.GetCell(3, 3).Style.Borders;
            // Thin is expected to become a 0.35 solid line and Medium a 0.7 solid line. Sides with
            // no border become Border.Empty.
            Assert.Equal(new Border(0.35f, "Black", LineStyle.Solid), borders.Top);
            Assert.Equal(new Border(0.7f, "Black", LineStyle.Solid), borders.Bottom);
            Assert.Equal(Border.Empty, borders.Left);
            // A4 was never written, so the importer creates no cell there and GetCell returns
            // null.
            Assert.Null(manager.GetCell(3, 0));
        }

        [Fact]
        public void BorderStylesGiveLineStylesAndWeights()
        {
            var styles = new[] { ExcelBorderStyle.Dotted, ExcelBorderStyle.Dashed, ExcelBorderStyle.DashDotDot, ExcelBorderStyle.MediumDashed, ExcelBorderStyle.Double, ExcelBorderStyle.Thick };
            using (var package = new ExcelPackage(new FileInfo(_fileName)))
            {
                var sheet = package.Workbook.Worksheets.Add("Рамки");
                for (var i = 0; i < styles.Length; i++)
                    sheet.Cells[1, i + 1].Style.Border.Left.Style = styles[i];
                package.Save();
            }

            var manager = ExcelImporter.Import(_fileName);

            // The expected borders line up with the styles array by column. Each style was set
            // only on the Left side of its own cell in row 1.
            Assert.Equal(new[]
                {
                    new Border(0.35f, "Black", LineStyle.Dot), new Border(0.35f, "Black", LineStyle.Dash), new Border(0.35f, "Black", LineStyle.DashDotDot),
                    new Border(0.7f, "Black", LineStyle.Solid), new Border(1f, "Black", LineStyle.Solid), new Border(0.35f, "Black", LineStyle.Solid)
                },
                Enumerable.Range(0, styles.Length).Select(c => manager.GetCell(0, c).Style.Borders.Left));
            Assert.Equal(Border.Empty, manager.GetCell(0, 0).Style.Borders.Right);
            // Importing the same file again gives the same first border, so the result doesn't
            // depend on an earlier import.
            Assert.Equal(new Border(0.35f, "Black", LineStyle.Dot), ExcelImporter.Import(_fileName).GetCell(0, 0).Style.Borders.Left);
        }

        [Fact]
        public void ImportThatFailsGivesNull()
        {
            // The file holds plain text, not a workbook. Import is expected to return null here
            // instead of throwing.
            File.WriteAllText(_fileName, "не книга");

            Assert.Null(ExcelImporter.Import(_fileName));

            // The file is deleted first: if the file already exists, new ExcelPackage(FileInfo)
            // opens it, and opening this text would fail.
            File.Delete(_fileName);
            using (var package = new ExcelPackage(new FileInfo(_fileName)))
            {
                var sheet = package.Workbook.Worksheets.Add("Числа");
                sheet.Cells[1, 1].Value = "Итого";
                // 1e300 is far beyond decimal's range of about 7.9e28, so turning this value into
                // DecimalContent fails, and Import is expected to return null.
                sheet.Cells[1, 2].Value = 1e300;
                package.Save();
            }

            Assert.Null(ExcelImporter.Import(_fileName));
        }
    }
}

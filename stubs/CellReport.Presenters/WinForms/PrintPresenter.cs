// A stand-in of the report library's presenters written for this editor (a renderer, not rebuilt:
// a plain stand-in that lets the editor's code run): prints the grid of a template on one page,
// a box with its text for each cell, as the display shows it.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using CellReport.Core;

namespace CellReport.Presenters.WinForms
{
    public class PrintPresenter
    {
        // страница меряется в сотых дюйма, размеры ячеек - в точках экрана (96 на дюйм)
        private const float PixelToPage = 100f / 96f;

        private readonly CellManager _manager;

        public PrintPresenter(CellManager manager)
        {
            _manager = manager;
        }

        public void CustomPrint()
        {
            using (var document = CreateDocument())
            using (var dialog = new PrintDialog { Document = document, UseEXDialog = true })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                    document.Print();
            }
        }

        public void ShowPreviewDialog()
        {
            using (var document = CreateDocument())
            using (var dialog = new PrintPreviewDialog { Document = document })
            {
                dialog.ShowDialog();
            }
        }

        private PrintDocument CreateDocument()
        {
            var document = new PrintDocument { DocumentName = _manager.Properties.DocumentName ?? "Отчет" };
            document.PrintPage += PrintPage;
            return document;
        }

        /// <summary>
        /// Рисует рамку и текст каждой ячейки (объединённой - одной рамкой) на одной странице
        /// </summary>
        private void PrintPage(object sender, PrintPageEventArgs e)
        {
            var left = Offsets(_manager.ColumnsCount, _manager.GetColumnWidth, e.MarginBounds.Left);
            var top = Offsets(_manager.RowsCount, _manager.GetRowHeight, e.MarginBounds.Top);
            using (var font = new Font("Arial", 9))
            using (var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center })
            {
                for (var row = 0; row < _manager.RowsCount; row++)
                    for (var column = 0; column < _manager.ColumnsCount; column++)
                    {
                        var cell = _manager.GetCell(row, column);
                        if (cell != null && cell.Location != new CellLocation(row, column))
                            continue;
                        var right = Math.Min(column + (cell?.Span.ColSpan ?? 0) + 1, _manager.ColumnsCount);
                        var bottom = Math.Min(row + (cell?.Span.RowSpan ?? 0) + 1, _manager.RowsCount);
                        var box = RectangleF.FromLTRB(left[column], top[row], left[right], top[bottom]);
                        e.Graphics.DrawRectangle(Pens.LightGray, box.X, box.Y, box.Width, box.Height);
                        var text = ContentText.Get(cell?.Content);
                        if (!string.IsNullOrEmpty(text))
                            e.Graphics.DrawString(text, font, Brushes.Black, box, format);
                    }
            }
            e.HasMorePages = false;
        }

        private static float[] Offsets(int count, Func<int, float> size, float start)
        {
            var offsets = new float[count + 1];
            offsets[0] = start;
            for (var i = 0; i < count; i++)
                offsets[i + 1] = offsets[i] + size(i) * PixelToPage;
            return offsets;
        }
    }
}

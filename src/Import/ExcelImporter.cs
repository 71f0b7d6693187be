/*
 * Reads the first worksheet of a workbook file through EPPlus and builds a CellManager grid of the
 * same size, copying column widths and row heights before converting each cell. Import drives the
 * run, and CreateCell picks a content type from the cell value, attaches a content style, records
 * merged spans and attaches a border style. Styles are kept in static dictionaries keyed by the
 * EPPlus StyleID. Only the border-style dictionary is emptied at the start of each Import.
 */
using System;
using System.IO;
using System.Collections.Generic;
using CellReport.Core;
using OfficeOpenXml;
using CellReport.Core.Contents;
using OfficeOpenXml.Style;
using System.Linq;
using OfficeOpenXml.Drawing;
using Border = CellReport.Core.Border;

namespace CellReport.Editor.Import
{
    public static class ExcelImporter
    {
        /// <summary>
        /// Every exception is swallowed and returns null, so a partly filled grid is never given
        /// out. A workbook with no worksheets returns null as well.
        /// </summary>
        public static CellManager Import(string fileName)
        {
            CellManager manager = null;
            try
            {
                using (ExcelPackage package = new ExcelPackage(new FileInfo(fileName)))
                {
                    // Emptied so border styles cached from an earlier import are not matched here,
                    // because a matched style is never passed to this manager's AddStyle.
                    _cellStyles.Clear();
                    foreach (ExcelWorksheet workSheet in package.Workbook.Worksheets)
                    {
                        // Dimension.End gives the last used row and column, so the grid runs from
                        // the first row and column up to that corner.
                        manager = new CellManager(workSheet.Dimension.End.Row, workSheet.Dimension.End.Column);
                        manager.Properties.DocumentName = workSheet.Name;
                        // EPPlus numbers rows and columns from 1 while the manager indexes from 0,
                        // hence the +1 in every workbook lookup.
                        for (int c = 0; c < manager.ColumnsCount; c++)
                            manager.SetColumnWidth(c, FromExcelUnit(workSheet.Column(c + 1).Width));
                        // Workbook row heights are in points and are converted to pixels for the
                        // manager.
                        for (int r = 0; r < manager.RowsCount; r++)
                            manager.SetRowHeight(r, UnitsConverter.ConvertValue((float)workSheet.Row(r + 1).Height, GraphicsUnit.Point, GraphicsUnit.Pixel, 0));

                        // Cells are visited row by row, and each call may create, span or style
                        // one manager cell.
                        for (int r = 0; r < manager.RowsCount; r++)
                        {
                            for (int c = 0; c < manager.ColumnsCount; c++)
                            {
                                CreateCell(workSheet.Cells[r + 1, c + 1], manager, r, c, workSheet);
                            }
                        }
                        // Stops after the first worksheet, so later sheets are ignored.
                        break;
                    }
                }
            }
            catch (Exception)
            {
                manager = null;
            }
            return manager;
        }

        #region ========  Methods  ========

        /// <summary>
        /// Converts the workbook cell into content and styles at (rowIndex, colIndex). A manager
        /// cell is created only when there is content, a merge anchor or a StyleID other than 0, so
        /// other positions stay without a cell. Cells inside a merged area that are not its
        /// top-left corner return early and get no border style.
        /// </summary>
        private static void CreateCell(ExcelRange excelCell, CellManager manager, int rowIndex, int colIndex, ExcelWorksheet workSheet)
        {
            Cell cell = null;
            ExcelStyle excelStyle = excelCell.Style;
            // EPPlus gives numeric values as double, and they are stored as decimal.
            // Convert.ToDecimal throws for values outside the decimal range, NaN or infinity,
            // which ends the whole import through the catch in Import.
            if (excelCell.Value is double)
            {
                DecimalContent content = new DecimalContent(manager)
                {
                    Value = Convert.ToDecimal((double)excelCell.Value)
                };
                cell = manager.CreateCell(rowIndex, colIndex);
                cell.Content = content;

                DecimalContentStyle style;
                if (!_decimalStyles.TryGetValue(excelCell.StyleID, out style))
                {
                    // The workbook's number format string is passed through unchanged.
                    style = new DecimalContentStyle(ConvertHAlignment(excelStyle.HorizontalAlignment), ConvertVAlignment(excelStyle.VerticalAlignment), ConvertFont(excelStyle), "Black", "Red", 0, excelStyle.Numberformat.Format);
                    // The ID joins the style name and the numeric StyleID, so "Normal" with 7
                    // gives "Normal7". Cells with the same StyleID therefore get the same ID.
                    style.ID = excelCell.StyleName + excelCell.StyleID.ToString();
                    manager.AddStyle(style);
                }
                content.StyleID = style.ID;

            }
            else if (excelCell.Value is DateTime)
            {
                DateTimeContent content = new DateTimeContent(manager)
                {
                    Value = (DateTime)excelCell.Value
                };
                cell = manager.CreateCell(rowIndex, colIndex);
                cell.Content = content;
                DateTimeContentStyle style;
                if (!_datetimeStyles.TryGetValue(excelCell.StyleID, out style))
                {
                    style = new DateTimeContentStyle(ConvertHAlignment(excelStyle.HorizontalAlignment), ConvertVAlignment(excelStyle.VerticalAlignment), ConvertFont(excelStyle), "Black", 0, excelStyle.Numberformat.Format);
                    style.ID = excelCell.StyleName + excelCell.StyleID.ToString();
                    manager.AddStyle(style);
                }
                content.StyleID = style.ID;
            }
            else
            {
                // Any other value, such as a boolean, is kept as its displayed text. A cell whose
                // text is empty gets no content.
                if (!string.IsNullOrEmpty(excelCell.Text))
                {
                    TextContent content = new TextContent(manager)
                    {
                        Text = excelCell.Text
                    };
                    cell = manager.CreateCell(rowIndex, colIndex);
                    cell.Content = content;
                    TextContentStyle style;
                    if (!_textStyles.TryGetValue(excelCell.StyleID, out style))
                    {
                        style = new TextContentStyle(ConvertHAlignment(excelStyle.HorizontalAlignment), ConvertVAlignment(excelStyle.VerticalAlignment), ConvertFont(excelStyle), "Black");
                        style.ID = excelCell.StyleName + excelCell.StyleID.ToString();
                        manager.AddStyle(style);
                    }
                    content.StyleID = style.ID;
                }
            }

            // Merge is true for every cell of a merged area, so the containing area is found among
            // the sheet's merged ranges by checking that this cell's address lies within its
            // bounds.
            if (excelCell.Merge)
            {
                int colSpan = 0;
                int rowSpan = 0;
                ExcelAddress cellAddress = new ExcelAddress(excelCell.Address);
                var mergedAreas = from c in workSheet.MergedCells
                        let addr = new ExcelAddress(c)
                        where cellAddress.Start.Row >= addr.Start.Row && cellAddress.End.Row <= addr.End.Row &&
                                cellAddress.Start.Column >= addr.Start.Column && cellAddress.End.Column <= addr.End.Column
                        select addr;
                if (mergedAreas.Any())
                {
                    ExcelAddress addr = mergedAreas.First();
                    // Only the top-left cell of the area carries the span, and the span counts the
                    // extra cells beyond the first. Area B2:D3 gives ColSpan 2 and RowSpan 1. A
                    // single-column or single-row area leaves that count at 0.
                    if (addr.Start.Address == cellAddress.Start.Address)
                    {
                        if (addr.Start.Column != addr.End.Column)
                        {
                            colSpan += addr.End.Column - addr.Start.Column;
                        }
                        if (addr.Start.Row != addr.End.Row)
                        {
                            rowSpan += addr.End.Row - addr.Start.Row;
                        }
                        if (cell == null)
                            cell = manager.CreateCell(rowIndex, colIndex);
                        cell.Span = new CellSpan()
                        {
                            RowSpan = rowSpan,
                            ColSpan = colSpan
                        };
                    }
                    else return;
                }
            }

            // A cell whose StyleID is 0 gets no cell style, and without content or a span it gets
            // no cell at all.
            if (excelCell.StyleID != 0)
            {
                if (cell == null)
                    cell = manager.CreateCell(rowIndex, colIndex);
                CellStyle style;
                if (!_cellStyles.TryGetValue(excelCell.StyleID, out style))
                {
                    // Borders start empty and are filled in the order top, left, right, bottom,
                    // which is the order the Borders constructor receives them.
                    Border[] borders = new Border[] { Border.Empty, Border.Empty, Border.Empty, Border.Empty };
                    if (excelCell.Style.Border.Top.Style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        borders[0] = GetBorder(excelCell.Style.Border.Top);
                    if (excelCell.Style.Border.Left.Style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        borders[1] = GetBorder(excelCell.Style.Border.Left);
                    if (excelCell.Style.Border.Right.Style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        borders[2] = GetBorder(excelCell.Style.Border.Right);
                    if (excelCell.Style.Border.Bottom.Style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        borders[3] = GetBorder(excelCell.Style.Border.Bottom);
                    Borders cellBorders = new Borders(borders[0], borders[1], borders[2], borders[3]);
                    // Every cell style gets a transparent background and zero padding, so workbook
                    // fill colours are not carried over.
                    style = new CellStyle("Transparent", cellBorders, new Paddings(0));
                    style.ID = excelCell.StyleName + excelCell.StyleID.ToString();
                    manager.AddStyle(style);
                    // Cached by StyleID so later cells with the same workbook style reuse this
                    // object without adding it to the manager again.
                    _cellStyles.Add(excelCell.StyleID, style);
                }
                cell.StyleID = style.ID;
            }

        }

        /// <summary>
        /// Combines the font flags, so a bold italic font yields Bold | Italic. The name and size
        /// are copied as they are.
        /// </summary>
        private static FontInfo ConvertFont(ExcelStyle excelStyle)
        {
            FontStyle style = FontStyle.Regular;
            if (excelStyle.Font.Bold)
                style = style | FontStyle.Bold;
            if (excelStyle.Font.Italic)
                style = style | FontStyle.Italic;
            if (excelStyle.Font.Strike)
                style = style | FontStyle.Strikeout;
            if (excelStyle.Font.UnderLine)
                style = style | FontStyle.Underline;
            return new FontInfo(excelStyle.Font.Name, excelStyle.Font.Size, style);
        }

        /// <summary>
        /// Center, Right and Justify map directly. Every other workbook alignment, such as General
        /// or Fill, becomes Left.
        /// </summary>
        private static HorizontalAlignment ConvertHAlignment(ExcelHorizontalAlignment excelHorizontal)
        {
            switch (excelHorizontal)
            {
                case OfficeOpenXml.Style.ExcelHorizontalAlignment.Center:
                    return HorizontalAlignment.Center;
                case OfficeOpenXml.Style.ExcelHorizontalAlignment.Right:
                    return HorizontalAlignment.Right;
                case OfficeOpenXml.Style.ExcelHorizontalAlignment.Justify:
                    return HorizontalAlignment.Justify;
            }
            return HorizontalAlignment.Left;
        }

        /// <summary>
        /// Only Center and Bottom change the result. Top and every other value, such as Justify or
        /// Distributed, give Top.
        /// </summary>
        private static VerticalAlignment ConvertVAlignment(ExcelVerticalAlignment excelVertical)
        {
            switch (excelVertical)
            {
                case OfficeOpenXml.Style.ExcelVerticalAlignment.Center:
                    return VerticalAlignment.Center;
                case OfficeOpenXml.Style.ExcelVerticalAlignment.Top:
                    return VerticalAlignment.Top;
                case OfficeOpenXml.Style.ExcelVerticalAlignment.Bottom:
                    return VerticalAlignment.Bottom;
            }
            return VerticalAlignment.Top;
        }

        private static Border GetBorder(ExcelBorderItem excelBorder)
        {
            return new Border(GetBorderWeight(excelBorder.Style), "Black", GetBorderStyle(excelBorder.Style));
        }

        /// <summary>
        /// The medium styles get twice the base weight of 0.35, which is 0.7. Double gets 1. Every
        /// other style, including Thin, Thick and Hair, gets 0.35.
        /// </summary>
        private static float GetBorderWeight(ExcelBorderStyle borderStyle)
        {
            switch (borderStyle)
            {
                case ExcelBorderStyle.Medium:
                case ExcelBorderStyle.MediumDashDot:
                case ExcelBorderStyle.MediumDashDotDot:
                case ExcelBorderStyle.MediumDashed:
                    return 0.35f * 2;
                case ExcelBorderStyle.Double:
                    return 1f;
            }
            return 0.35f;
        }

        /// <summary>
        /// Only DashDotDot, Dotted and Dashed get a pattern. Medium dashed variants, Double and all
        /// other styles draw solid.
        /// </summary>
        private static LineStyle GetBorderStyle(ExcelBorderStyle borderStyle)
        {
            switch (borderStyle)
            {
                case ExcelBorderStyle.DashDotDot:
                    return LineStyle.DashDotDot;
                case ExcelBorderStyle.Dotted:
                    return LineStyle.Dot;
                case ExcelBorderStyle.Dashed:
                    return LineStyle.Dash;
            }
            return LineStyle.Solid;
        }

        /// <summary>
        /// The column width is multiplied by 5.25 and treated as points before conversion to
        /// pixels, so a width of 8.43 becomes 44.26 points.
        /// </summary>
        private static float FromExcelUnit(double excel)
        {
            return UnitsConverter.ConvertValue(Convert.ToSingle(excel) * 5.25f, GraphicsUnit.Point, GraphicsUnit.Pixel, 0f);
        }

        #endregion

        /// <summary>
        /// Static, so these dictionaries persist across calls. Their keys are EPPlus StyleIDs.
        /// </summary>
        private static Dictionary<int, CellStyle> _cellStyles = new Dictionary<int, CellStyle>();
        private static Dictionary<int, TextContentStyle> _textStyles = new Dictionary<int, TextContentStyle>();
        private static Dictionary<int, DecimalContentStyle> _decimalStyles = new Dictionary<int, DecimalContentStyle>();
        private static Dictionary<int, DateTimeContentStyle> _datetimeStyles = new Dictionary<int, DateTimeContentStyle>();
    }
}

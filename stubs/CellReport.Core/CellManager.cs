/*
 * A replacement of the report model library, written for this editor: the grid of a template with
 * its sizes, cells, styles, sections, expressions and resources. Every change raises PropertyChanged
 * with the changed object as sender.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CellReport.Core.Expressions;

namespace CellReport.Core
{
    public class TemplateProperties
    {
        public string DocumentName { get; set; }
    }

    public class CellManager : INotifyPropertyChanged
    {
        private readonly List<float> _columnWidths = new List<float>();
        private readonly List<float> _rowHeights = new List<float>();
        private HashSet<int> _autoFitRows = new HashSet<int>();
        private Dictionary<int, string> _markersForShow = new Dictionary<int, string>();
        private Dictionary<int, string> _markersForHide = new Dictionary<int, string>();
        private Dictionary<CellLocation, Cell> _cells = new Dictionary<CellLocation, Cell>();
        private readonly List<BaseStyle> _styles = new List<BaseStyle>();
        private readonly List<ExternalStyle> _externalStyles = new List<ExternalStyle>();
        private readonly List<TemplateSection> _sections = new List<TemplateSection>();
        private readonly List<BaseExpression> _expressions = new List<BaseExpression>();
        private readonly Dictionary<string, byte[]> _resources = new Dictionary<string, byte[]>();

        public event PropertyChangedEventHandler PropertyChanged;

        public CellManager() : this(30, 10)
        {
        }

        public CellManager(int rows, int columns)
        {
            EnsureSize(rows - 1, columns - 1);
        }

        public TemplateProperties Properties { get; } = new TemplateProperties();

        /// <summary>
        /// Ширина новой колонки
        /// </summary>
        public float ColumnWidth { get; set; } = 80;

        /// <summary>
        /// Высота новой строки
        /// </summary>
        public float RowHeight { get; set; } = 20;

        public int RowsCount => _rowHeights.Count;

        public int ColumnsCount => _columnWidths.Count;

        internal IEnumerable<Cell> Cells => _cells.Values;

        internal void RaiseChanged(object sender, string name)
        {
            PropertyChanged?.Invoke(sender, new PropertyChangedEventArgs(name));
        }

        #region ========  Sizes  ========

        public float GetColumnWidth(int column) => column >= 0 && column < ColumnsCount ? _columnWidths[column] : ColumnWidth;

        public void SetColumnWidth(int column, float width)
        {
            EnsureSize(-1, column);
            _columnWidths[column] = width;
            RaiseChanged(this, nameof(ColumnWidth));
        }

        public float GetRowHeight(int row) => row >= 0 && row < RowsCount ? _rowHeights[row] : RowHeight;

        public void SetRowHeight(int row, float height)
        {
            EnsureSize(row, -1);
            _rowHeights[row] = height;
            RaiseChanged(this, nameof(RowHeight));
        }

        public IEnumerable<int> GetAutoFitRows() => _autoFitRows.OrderBy(r => r).ToList();

        public void SetAutoFitRow(int row, bool autoFit)
        {
            if (autoFit)
                _autoFitRows.Add(row);
            else
                _autoFitRows.Remove(row);
            RaiseChanged(this, "AutoFitRows");
        }

        public string GetColumnMarkerForShow(int column) => _markersForShow.TryGetValue(column, out var marker) ? marker : null;

        public void SetColumnMarkerForShow(int column, string marker) => SetMarker(_markersForShow, column, marker);

        public string GetColumnMarkerForHide(int column) => _markersForHide.TryGetValue(column, out var marker) ? marker : null;

        public void SetColumnMarkerForHide(int column, string marker) => SetMarker(_markersForHide, column, marker);

        private void SetMarker(Dictionary<int, string> markers, int column, string marker)
        {
            if (marker == null)
                markers.Remove(column);
            else
                markers[column] = marker;
            RaiseChanged(this, "ColumnMarker");
        }

        /// <summary>
        /// Растит сетку, чтобы в ней были строка row и колонка column
        /// </summary>
        private void EnsureSize(int row, int column)
        {
            while (RowsCount <= row)
                _rowHeights.Add(RowHeight);
            while (ColumnsCount <= column)
                _columnWidths.Add(ColumnWidth);
        }

        #endregion

        #region ========  Cells  ========

        /// <summary>
        /// Ячейка в этой позиции или объединённая ячейка, которая её покрывает
        /// </summary>
        public Cell GetCell(int row, int column)
        {
            return _cells.Values.FirstOrDefault(c => (c.Span.RowSpan > 0 || c.Span.ColSpan > 0) && c.Covers(row, column))
                ?? (_cells.TryGetValue(new CellLocation(row, column), out var cell) ? cell : null);
        }

        public Cell GetCell(CellLocation location) => GetCell(location.Row, location.Column);

        public Cell CreateCell(CellLocation location) => CreateCell(location.Row, location.Column);

        public Cell CreateCell(int row, int column) => CreateCell(row, column, null);

        /// <summary>
        /// Ставит в позицию копию source (стиль, размах, копия контента) или пустую ячейку
        /// </summary>
        public Cell CreateCell(int row, int column, Cell source)
        {
            var cell = new Cell(this, new CellLocation(row, column));
            EnsureSize(row, column);
            _cells[cell.Location] = cell;
            if (source != null)
            {
                cell.StyleID = source.StyleID;
                cell.Content = source.Content?.Clone(this);
                cell.Span = source.Span;
            }
            RaiseChanged(cell, nameof(CreateCell));
            return cell;
        }

        internal void PutCell(Cell cell)
        {
            EnsureSize(cell.Location.Row + cell.Span.RowSpan, cell.Location.Column + cell.Span.ColSpan);
            _cells[cell.Location] = cell;
        }

        public void DeleteCell(CellLocation location) => DeleteCell(location.Row, location.Column);

        public void DeleteCell(int row, int column)
        {
            var cell = GetCell(row, column);
            if (cell == null)
                return;
            _cells.Remove(cell.Location);
            RaiseChanged(cell, nameof(DeleteCell));
        }

        /// <summary>
        /// Убирает ячейки, которые покрыла объединённая ячейка
        /// </summary>
        internal void RemoveCovered(Cell merged)
        {
            if (!_cells.TryGetValue(merged.Location, out var own) || own != merged)
                return;
            foreach (var cell in _cells.Values.Where(c => c != merged && merged.Covers(c.Location.Row, c.Location.Column)).ToList())
                _cells.Remove(cell.Location);
        }

        public void InsertRows(int index, int count, bool changeSections) => Shift(true, index, 0, count, changeSections);

        public void DeleteRows(int index, int count, bool changeSections) => Shift(true, index, Math.Min(count, RowsCount - index), 0, changeSections);

        public void InsertColumns(int index, int count, bool changeSections) => Shift(false, index, 0, count, changeSections);

        public void DeleteColumns(int index, int count, bool changeSections) => Shift(false, index, Math.Min(count, ColumnsCount - index), 0, changeSections);

        /// <summary>
        /// Убирает removed строк (колонок) с index и вставляет там inserted новых, сдвигая всё, что
        /// стоит после: ячейки, размеры, автоподбор, маркеры и, если changeSections, секции
        /// </summary>
        private void Shift(bool rows, int index, int removed, int inserted, bool changeSections)
        {
            EnsureSize(rows ? index - 1 : -1, rows ? -1 : index - 1);
            var sizes = rows ? _rowHeights : _columnWidths;
            sizes.RemoveRange(index, removed);
            sizes.InsertRange(index, Enumerable.Repeat(rows ? RowHeight : ColumnWidth, inserted));

            // позиция после сдвига; для убранной позиции начало пропадает (-1), конец встаёт перед index
            int MapStart(int p) => p < index ? p : p >= index + removed ? p - removed + inserted : -1;
            int MapEnd(int p) => p < index ? p : p >= index + removed ? p - removed + inserted : index - 1;
            // начало диапазона после сдвига: у убранного начала - первая оставшаяся позиция
            int MapFirst(int p) => MapStart(p) >= 0 ? MapStart(p) : index;

            if (rows)
                _autoFitRows = new HashSet<int>(_autoFitRows.Select(MapStart).Where(r => r >= 0));
            else
            {
                _markersForShow = _markersForShow.Where(m => MapStart(m.Key) >= 0).ToDictionary(m => MapStart(m.Key), m => m.Value);
                _markersForHide = _markersForHide.Where(m => MapStart(m.Key) >= 0).ToDictionary(m => MapStart(m.Key), m => m.Value);
            }

            var cells = new Dictionary<CellLocation, Cell>();
            foreach (var cell in _cells.Values)
            {
                // объединённая ячейка, у которой убрана часть строк (колонок), начинается с первой оставшейся
                var start = MapFirst(rows ? cell.Location.Row : cell.Location.Column);
                var end = MapEnd(rows ? cell.Location.Row + cell.Span.RowSpan : cell.Location.Column + cell.Span.ColSpan);
                if (end < start)
                    continue;
                var span = cell.Span;
                if (rows)
                {
                    span.RowSpan = end - start;
                    cell.Place(new CellLocation(start, cell.Location.Column), span);
                }
                else
                {
                    span.ColSpan = end - start;
                    cell.Place(new CellLocation(cell.Location.Row, start), span);
                }
                cells[cell.Location] = cell;
            }
            _cells = cells;

            if (changeSections)
            {
                foreach (var section in _sections)
                {
                    if (rows)
                    {
                        section.Bottom = MapEnd(section.Bottom);
                        section.Top = MapFirst(section.Top);
                    }
                    else
                    {
                        section.Right = MapEnd(section.Right);
                        section.Left = MapFirst(section.Left);
                    }
                }
                // секция, все строки (колонки) которой убраны, убирается с ними
                _sections.RemoveAll(s => rows ? s.Bottom < s.Top : s.Right < s.Left);
            }

            RaiseChanged(this, rows ? nameof(RowsCount) : nameof(ColumnsCount));
        }

        #endregion

        #region ========  Styles  ========

        public void AddStyle(BaseStyle style) => ReplaceStyle(style);

        /// <summary>
        /// Стиль того же типа с тем же ID заменяется, иначе стиль добавляется
        /// </summary>
        public void ReplaceStyle(BaseStyle style)
        {
            _styles.RemoveAll(s => SameStyle(s, style));
            _styles.Add(style);
            RaiseChanged(this, "Styles");
        }

        /// <summary>
        /// Свои стили и стили внешних файлов, кроме тех, что заменены своим стилем того же типа с тем же ID
        /// </summary>
        public IEnumerable<BaseStyle> GetStyles() => _styles.Concat(_externalStyles.SelectMany(e => e.Styles)
            .Where(e => !_styles.Any(s => SameStyle(s, e)))).ToList();

        /// <summary>
        /// Стиль знают по типу и ID вместе
        /// </summary>
        private static bool SameStyle(BaseStyle a, BaseStyle b) => a.GetType() == b.GetType() && a.ID == b.ID;

        internal IEnumerable<BaseStyle> OwnStyles => _styles;

        internal IEnumerable<ExternalStyle> ExternalStyles => _externalStyles;

        /// <summary>
        /// Читает стили файла по ссылке file://путь (путь от папки программы)
        /// </summary>
        public void AddExternalStyle(ExternalStyle style)
        {
            var path = style.Uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? style.Uri.Substring(7) : style.Uri;
            path = Path.Combine(AppContext.BaseDirectory, path);
            if (File.Exists(path))
                style.Styles.AddRange(XDocument.Load(path).Root.Elements().Select(BaseStyle.Parse).Where(s => s != null));
            _externalStyles.Add(style);
            RaiseChanged(this, "Styles");
        }

        internal BaseStyle FindStyle(Type type, string id)
        {
            return string.IsNullOrEmpty(id) ? null : GetStyles().FirstOrDefault(s => s.GetType() == type && s.ID == id);
        }

        #endregion

        #region ========  Sections, expressions, resources  ========

        public IEnumerable<TemplateSection> GetSections() => _sections.ToList();

        public void AddSection(TemplateSection section)
        {
            section.Manager = this;
            _sections.Add(section);
            RaiseChanged(this, "Sections");
        }

        public void RemoveSection(TemplateSection section)
        {
            _sections.Remove(section);
            RaiseChanged(this, "Sections");
        }

        public IEnumerable<BaseExpression> GetExpressions() => _expressions.ToList();

        /// <summary>
        /// Добавляет выражение; если его ID уже занят другим выражением, даёт ему новый ID
        /// </summary>
        public void ReplaceExpression(BaseExpression expression)
        {
            var same = _expressions.FirstOrDefault(e => e.ID == expression.ID);
            if (same != null && XNode.DeepEquals(same.Serialize(), expression.Serialize()))
                return;
            if (same != null)
            {
                var baseId = expression.ID;
                var i = 1;
                while (_expressions.Any(e => e.ID == baseId + "_" + i))
                    i++;
                expression.ID = baseId + "_" + i;
            }
            _expressions.Add(expression);
            RaiseChanged(this, "Expressions");
        }

        public void AddResource(string name, byte[] data)
        {
            _resources[name] = data;
            RaiseChanged(this, "Resources");
        }

        public byte[] GetResource(string name) => _resources.TryGetValue(name, out var data) ? data : null;

        public IEnumerable<string> GetResourceNames() => _resources.Keys.ToList();

        #endregion
    }
}

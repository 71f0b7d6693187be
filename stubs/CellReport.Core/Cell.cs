/*
 * A replacement of the report model library, written for this editor: a cell of the grid, its
 * location and its span. A cell raises its manager's PropertyChanged for every change.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using CellReport.Core.Contents;

namespace CellReport.Core
{
    public record struct CellLocation(int Row, int Column)
    {
        public static CellLocation None => new CellLocation(-1, -1);
    }

    public struct CellSpan
    {
        public int RowSpan { get; set; }
        public int ColSpan { get; set; }
    }

    public class Cell
    {
        private readonly CellManager _manager;
        private CellSpan _span;
        private string _styleID;
        private BaseContent _content;

        internal Cell(CellManager manager, CellLocation location)
        {
            _manager = manager;
            Location = location;
        }

        public static CellStyle DefaultStyle { get; } = new CellStyle("Transparent",
            new Borders(Border.Empty, Border.Empty, Border.Empty, Border.Empty), new Paddings(0));

        public CellLocation Location { get; internal set; }

        public CellSpan Span
        {
            get => _span;
            set
            {
                _span = value;
                _manager?.RemoveCovered(this);
                Changed();
            }
        }

        public string StyleID
        {
            get => _styleID;
            set
            {
                _styleID = value;
                Changed();
            }
        }

        /// <summary>
        /// Стиль ячейки с её StyleID, иначе стиль по умолчанию
        /// </summary>
        public CellStyle Style
        {
            get => (CellStyle)_manager?.FindStyle(typeof(CellStyle), StyleID) ?? DefaultStyle;
            set => StyleID = value?.ID;
        }

        public BaseContent Content
        {
            get => _content;
            set
            {
                _content = value;
                Changed();
            }
        }

        internal void Place(CellLocation location, CellSpan span)
        {
            Location = location;
            _span = span;
        }

        internal bool Covers(int row, int column)
        {
            return row >= Location.Row && row <= Location.Row + Span.RowSpan
                && column >= Location.Column && column <= Location.Column + Span.ColSpan;
        }

        private void Changed([CallerMemberName] string name = null)
        {
            _manager?.RaiseChanged(this, name);
        }

        /// <summary>
        /// Пишет ячейку с её контентом; колонка пишется в Index, когда index не меньше нуля
        /// </summary>
        public XElement Serialize(int index)
        {
            var element = new XElement("Cell");
            if (index >= 0)
                element.Add(new XAttribute("Index", index));
            if (!string.IsNullOrEmpty(StyleID))
                element.Add(new XAttribute("Style", StyleID));
            if (Span.RowSpan > 0)
                element.Add(new XAttribute("RowSpan", Span.RowSpan));
            if (Span.ColSpan > 0)
                element.Add(new XAttribute("ColSpan", Span.ColSpan));
            if (Content != null)
                element.Add(Content.Serialize());
            return element;
        }

        /// <summary>
        /// Читает стиль, размах и колонку ячейки; её контент читает BaseContent.Parse
        /// </summary>
        public static Cell Parse(CellManager manager, XElement element)
        {
            return new Cell(manager, new CellLocation(0, (int?)element.Attribute("Index") ?? 0))
            {
                _styleID = (string)element.Attribute("Style"),
                _span = new CellSpan
                {
                    RowSpan = (int?)element.Attribute("RowSpan") ?? 0,
                    ColSpan = (int?)element.Attribute("ColSpan") ?? 0
                }
            };
        }
    }
}

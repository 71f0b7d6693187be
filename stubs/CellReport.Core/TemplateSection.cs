/*
 * A replacement of the report model library, written for this editor: a named rectangle of cells
 * (its left and right columns, its top and bottom rows).
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace CellReport.Core
{
    public class TemplateSection
    {
        private string _name;
        private int _left;
        private int _top;
        private int _right;
        private int _bottom;

        internal CellManager Manager { get; set; }

        public string Name { get => _name; set => Set(ref _name, value); }

        public int Left { get => _left; set => Set(ref _left, value); }

        public int Top { get => _top; set => Set(ref _top, value); }

        public int Right { get => _right; set => Set(ref _right, value); }

        public int Bottom { get => _bottom; set => Set(ref _bottom, value); }

        public CellLocation LeftTop => new CellLocation(Top, Left);

        public CellLocation RightBottom => new CellLocation(Bottom, Right);

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            Manager?.RaiseChanged(this, name);
        }

        internal XElement Serialize()
        {
            return new XElement("Section", new XAttribute("Name", Name ?? ""), new XAttribute("Left", Left), new XAttribute("Top", Top),
                new XAttribute("Right", Right), new XAttribute("Bottom", Bottom));
        }

        internal static TemplateSection Parse(XElement element)
        {
            return new TemplateSection
            {
                _name = (string)element.Attribute("Name"),
                _left = (int)element.Attribute("Left"),
                _top = (int)element.Attribute("Top"),
                _right = (int)element.Attribute("Right"),
                _bottom = (int)element.Attribute("Bottom")
            };
        }
    }
}

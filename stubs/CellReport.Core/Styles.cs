/*
 * A replacement of the report model library, written for this editor: the styles of cells and
 * contents, fonts, borders, paddings, the units the sizes are kept in and their conversion.
 * A style is known by its type and its ID together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CellReport.Core.Contents;

namespace CellReport.Core
{
    [Flags]
    public enum FontStyle
    {
        Regular = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strikeout = 8
    }

    public enum LineStyle
    {
        None,
        Solid,
        Dash,
        Dot,
        DashDot,
        DashDotDot
    }

    public enum GraphicsUnit
    {
        Point,
        Pixel,
        Millimeter,
        DeviceDependentPixel
    }

    public static class UnitsConverter
    {
        /// <summary>
        /// Переводит значение из одних единиц в другие; dpi 0 значит 96 точек на дюйм
        /// </summary>
        public static float ConvertValue(float value, GraphicsUnit from, GraphicsUnit to, float dpi)
        {
            return value * UnitsPerInch(to, dpi) / UnitsPerInch(from, dpi);
        }

        private static float UnitsPerInch(GraphicsUnit unit, float dpi)
        {
            switch (unit)
            {
                case GraphicsUnit.Point:
                    return 72f;
                case GraphicsUnit.Millimeter:
                    return 25.4f;
                case GraphicsUnit.Pixel:
                    return dpi == 0 ? 96f : dpi;
                default:
                    return 96f;
            }
        }
    }

    public class FontInfo
    {
        public FontInfo(string family, float size, FontStyle style)
        {
            Family = family;
            Size = size;
            Style = style;
        }

        public string Family { get; }
        public float Size { get; }
        public FontStyle Style { get; }
    }

    public abstract class BaseStyle
    {
        private static readonly string[] SideNames = { "Top", "Left", "Right", "Bottom" };

        public string ID { get; set; }

        protected abstract void Write(XElement element);

        public XElement Serialize()
        {
            var element = new XElement(GetType().Name);
            element.SetAttributeValue("ID", ID);
            Write(element);
            return element;
        }

        /// <summary>
        /// Стиль по имени элемента; неизвестный элемент даёт null
        /// </summary>
        public static BaseStyle Parse(XElement element)
        {
            BaseStyle style;
            switch (element.Name.LocalName)
            {
                case nameof(CellStyle):
                    style = CellStyle.Read(element);
                    break;
                case nameof(TextContentStyle):
                    style = TextContentStyle.Read(element);
                    break;
                case nameof(DecimalContentStyle):
                    style = DecimalContentStyle.Read(element);
                    break;
                case nameof(DateTimeContentStyle):
                    style = DateTimeContentStyle.Read(element);
                    break;
                default:
                    return null;
            }
            style.ID = (string)element.Attribute("ID");
            return style;
        }

        /// <summary>
        /// Пишет четыре стороны (верх, лево, право, низ) элементами name; равные стороны одним All
        /// </summary>
        internal static void WriteSides<T>(XElement element, string name, T[] sides, Func<T, bool> skip, Action<XElement, T> write)
        {
            var all = sides.All(s => Equals(s, sides[0]));
            for (var i = 0; i < (all ? 1 : 4); i++)
            {
                if (skip(sides[i]))
                    continue;
                var side = new XElement(name, new XAttribute("Position", all ? "All" : SideNames[i]));
                write(side, sides[i]);
                element.Add(side);
            }
        }

        internal static T[] ReadSides<T>(XElement element, string name, T empty, Func<XElement, T> read)
        {
            var sides = new[] { empty, empty, empty, empty };
            foreach (var side in element.Elements(name))
            {
                var position = (string)side.Attribute("Position");
                for (var i = 0; i < 4; i++)
                    if (position == "All" || position == SideNames[i])
                        sides[i] = read(side);
            }
            return sides;
        }
    }

    public record Border(float Weight, string Color, LineStyle Style)
    {
        public static Border Empty { get; } = new Border(0, null, LineStyle.None);
    }

    /// <summary>
    /// Четыре стороны: верх, лево, право, низ
    /// </summary>
    public abstract class Sides<T>
    {
        protected Sides(T top, T left, T right, T bottom)
        {
            Top = top;
            Left = left;
            Right = right;
            Bottom = bottom;
        }

        public T Top { get; }
        public T Left { get; }
        public T Right { get; }
        public T Bottom { get; }

        internal T[] ToArray() => new[] { Top, Left, Right, Bottom };
    }

    public class Borders : Sides<Border>
    {
        public Borders(Border top, Border left, Border right, Border bottom) : base(top, left, right, bottom)
        {
        }
    }

    public class Paddings : Sides<float>
    {
        public Paddings(float all) : base(all, all, all, all)
        {
        }

        private Paddings(float[] sides) : base(sides[0], sides[1], sides[2], sides[3])
        {
        }

        internal static Paddings Read(XElement element) =>
            new Paddings(BaseStyle.ReadSides(element, "Padding", 0f, p => (float?)p.Attribute("Value") ?? 0));
    }

    public class CellStyle : BaseStyle
    {
        public CellStyle(string color, Borders borders, Paddings paddings)
        {
            Color = color;
            Borders = borders;
            Paddings = paddings;
        }

        public string Color { get; }
        public Borders Borders { get; }
        public Paddings Paddings { get; }

        protected override void Write(XElement element)
        {
            element.SetAttributeValue("Color", Color);
            WriteSides(element, "Border", Borders.ToArray(), b => b.Style == LineStyle.None, (e, b) =>
            {
                e.SetAttributeValue("Style", b.Style);
                e.SetAttributeValue("Color", b.Color);
                e.SetAttributeValue("Weight", b.Weight);
            });
            WriteSides(element, "Padding", Paddings.ToArray(), p => false, (e, p) => e.SetAttributeValue("Value", p));
        }

        internal static CellStyle Read(XElement element)
        {
            var borders = ReadSides(element, "Border", Border.Empty, b => new Border((float?)b.Attribute("Weight") ?? 0, (string)b.Attribute("Color"),
                Enum.Parse<LineStyle>((string)b.Attribute("Style") ?? nameof(LineStyle.Solid))));
            return new CellStyle((string)element.Attribute("Color"), new Borders(borders[0], borders[1], borders[2], borders[3]), Paddings.Read(element));
        }
    }

    /// <summary>
    /// Ссылка на файл стилей: file://путь
    /// </summary>
    public class ExternalStyle
    {
        public ExternalStyle(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }

        internal List<BaseStyle> Styles { get; } = new List<BaseStyle>();
    }
}

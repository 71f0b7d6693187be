/*
 * A replacement of the report model library, written for this editor: the styles of text, number
 * and date contents, with their font, alignment, colour and format.
 */
using System;
using System.Xml.Linq;

namespace CellReport.Core.Contents
{
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Justify
    }

    public enum VerticalAlignment
    {
        Top,
        Middle,
        Center = Middle,
        Bottom
    }

    public class TextContentStyle : BaseStyle
    {
        public TextContentStyle(HorizontalAlignment hAlignment, VerticalAlignment vAlignment, FontInfo font, string color)
        {
            HAlignment = hAlignment;
            VAlignment = vAlignment;
            Font = font;
            Color = color;
        }

        public HorizontalAlignment HAlignment { get; }
        public VerticalAlignment VAlignment { get; }
        public FontInfo Font { get; }
        public string Color { get; }
        public float Angle { get; protected set; }

        protected override void Write(XElement element)
        {
            element.SetAttributeValue("Color", Color);
            element.SetAttributeValue("Angle", Angle);
            element.Add(new XElement("Font", new XAttribute("Family", Font.Family ?? ""), new XAttribute("Size", Font.Size), new XAttribute("Style", Font.Style)),
                new XElement("Alignment", new XAttribute("Horizontal", HAlignment), new XAttribute("Vertical", VAlignment)));
        }

        protected static FontInfo ReadFont(XElement element)
        {
            var font = element.Element("Font");
            return new FontInfo((string)font?.Attribute("Family"), (float?)font?.Attribute("Size") ?? 10,
                Enum.Parse<FontStyle>((string)font?.Attribute("Style") ?? nameof(FontStyle.Regular)));
        }

        protected static HorizontalAlignment ReadHAlignment(XElement element) =>
            Enum.Parse<HorizontalAlignment>((string)element.Element("Alignment")?.Attribute("Horizontal") ?? nameof(HorizontalAlignment.Left));

        protected static VerticalAlignment ReadVAlignment(XElement element) =>
            Enum.Parse<VerticalAlignment>((string)element.Element("Alignment")?.Attribute("Vertical") ?? nameof(VerticalAlignment.Top));

        internal static TextContentStyle Read(XElement element) =>
            new TextContentStyle(ReadHAlignment(element), ReadVAlignment(element), ReadFont(element), (string)element.Attribute("Color"))
            {
                Angle = (float?)element.Attribute("Angle") ?? 0
            };
    }

    public class DecimalContentStyle : TextContentStyle
    {
        public DecimalContentStyle(HorizontalAlignment hAlignment, VerticalAlignment vAlignment, FontInfo font, string color,
            string negativeColor, float angle, string format) : base(hAlignment, vAlignment, font, color)
        {
            NegativeColor = negativeColor;
            Angle = angle;
            Format = format;
        }

        public string NegativeColor { get; }
        public string Format { get; }

        protected override void Write(XElement element)
        {
            element.SetAttributeValue("NegativeColor", NegativeColor);
            element.SetAttributeValue("Format", Format);
            base.Write(element);
        }

        internal new static DecimalContentStyle Read(XElement element) =>
            new DecimalContentStyle(ReadHAlignment(element), ReadVAlignment(element), ReadFont(element), (string)element.Attribute("Color"),
                (string)element.Attribute("NegativeColor"), (float?)element.Attribute("Angle") ?? 0, (string)element.Attribute("Format"));
    }

    public class DateTimeContentStyle : TextContentStyle
    {
        public DateTimeContentStyle(HorizontalAlignment hAlignment, VerticalAlignment vAlignment, FontInfo font, string color,
            float angle, string format) : base(hAlignment, vAlignment, font, color)
        {
            Angle = angle;
            Format = format;
        }

        public string Format { get; }
        public string Culture { get; set; }

        protected override void Write(XElement element)
        {
            element.SetAttributeValue("Format", Format);
            element.SetAttributeValue("Culture", Culture);
            base.Write(element);
        }

        internal new static DateTimeContentStyle Read(XElement element) =>
            new DateTimeContentStyle(ReadHAlignment(element), ReadVAlignment(element), ReadFont(element), (string)element.Attribute("Color"),
                (float?)element.Attribute("Angle") ?? 0, (string)element.Attribute("Format")) { Culture = (string)element.Attribute("Culture") };
    }
}

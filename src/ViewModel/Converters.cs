/*
 * Adds new content to the editor's selected cell and turns report style values into WPF values for
 * data binding. ContentHelper works on the shared EditorModel.State: it fetches or creates the
 * current cell and wraps its content in a collection when a second item arrives. WpfUnitsConverter
 * picks its conversion by a string parameter. The decimal and date-time converters format fixed
 * sample values with a style's format so a binding can preview it, and they do not convert back.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using CellReport.Core;
using CellReport.Core.Contents;
using System.Windows.Media;
using System.Windows.Controls;

namespace CellReport.Editor.ViewModel
{
    internal static class ContentHelper
    {
        /// <summary>
        /// A cell holds one content. An existing collection grows, a single existing item moves
        /// into a new collection with the addition, and an empty cell takes the content directly.
        /// When GetCell returns null, the cell is created through the manager first.
        /// </summary>
        public static void AddContent(BaseContent content)
        {
            Cell cell = EditorModel.State.Manager.GetCell(EditorModel.State.CurrentCell) ?? EditorModel.State.Manager.CreateCell(EditorModel.State.CurrentCell);
            if (cell.Content is CollectionContent collection)
            {
                collection.Add(content);
            }
            else if (cell.Content != null)
            {
                // The new content is added after the old one, as in a collection, and the
                // collection then replaces the cell's content.
                CollectionContent col = new CollectionContent(EditorModel.State.Manager, 2);
                col.Add(cell.Content);
                col.Add(content);
                cell.Content = col;
            }
            else
            {
                cell.Content = content;
            }
        }

    }

    public class WpfUnitsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing or unrecognised parameter falls to the default case, which treats the
            // value as millimeters.
            switch (parameter as string)
            {
                case "VAlign":
                    if (value == null) return null;
                    switch ((Core.Contents.VerticalAlignment)value)
                    {
                        case Core.Contents.VerticalAlignment.Center:
                            return System.Windows.VerticalAlignment.Center;
                        case Core.Contents.VerticalAlignment.Bottom:
                            return System.Windows.VerticalAlignment.Bottom;
                        // Any value other than Center or Bottom maps to Top, including undefined
                        // enum values.
                        default:
                        case Core.Contents.VerticalAlignment.Top:
                            return System.Windows.VerticalAlignment.Top;
                    }
                case "HAlign":
                    if (value == null) return null;
                    switch ((Core.Contents.HorizontalAlignment)value)
                    {
                        case Core.Contents.HorizontalAlignment.Center:
                            return System.Windows.HorizontalAlignment.Center;
                        case Core.Contents.HorizontalAlignment.Right:
                            return System.Windows.HorizontalAlignment.Right;
                        default:
                        case Core.Contents.HorizontalAlignment.Left:
                            return System.Windows.HorizontalAlignment.Left;
                    }
                case "FontStyle":
                    // A null value counts as having no flags, so it gives Normal rather than null.
                    // Bold and Italic are tested separately, so a combined style sets both
                    // properties.
                    return value != null && ((Core.FontStyle)value).HasFlag(Core.FontStyle.Italic) ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
                case "FontWeight":
                    return value != null && ((Core.FontStyle)value).HasFlag(Core.FontStyle.Bold) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                case "FontFamily":
                    if (value == null) return null;
                    return new System.Windows.Media.FontFamily(value.ToString());
                case "PointToWPF":
                    // Font sizes arrive in points. System.Convert.ToSingle turns null into zero,
                    // so a null size converts as zero.
                    return (double)UnitsConverter.ConvertValue(System.Convert.ToSingle(value), GraphicsUnit.Point, GraphicsUnit.DeviceDependentPixel, 0F);
                case "DashStyle":
                    if(value == null) return null;
                    switch ((LineStyle)value)
                    {
                        case LineStyle.Solid:
                            return DashStyles.Solid.Dashes;
                        case LineStyle.Dash:
                            return DashStyles.Dash.Dashes;
                        case LineStyle.Dot:
                            return DashStyles.Dot.Dashes;
                        case LineStyle.DashDot:
                            return DashStyles.DashDot.Dashes;
                        case LineStyle.DashDotDot:
                            return DashStyles.DashDotDot.Dashes;
                        default:
                            // Line styles outside the five named ones give null dashes.
                            return null;
                    }
                default:
                    // Other sizes in the report model are in millimeters and become device pixels
                    // here.
                    return (double)UnitsConverter.ConvertValue(System.Convert.ToSingle(value), GraphicsUnit.Millimeter, GraphicsUnit.DeviceDependentPixel, 0F);                    
            }
        }        

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is ignored, so every value goes from device pixels back to
            // millimeters; this matches only the default branch of Convert.
            return UnitsConverter.ConvertValue(System.Convert.ToSingle(value), GraphicsUnit.DeviceDependentPixel, GraphicsUnit.Millimeter, 0F);
        }

    }

    public class DecimalStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter picks a positive, negative or zero sample, formatted with style.Format
            // under the current thread culture. Any other parameter, or a value that is not a
            // DecimalContentStyle, gives null.
            if (!(value is DecimalContentStyle style)) return null;
            switch (parameter?.ToString())
            {
                case "Positive":
                    return 1234.12345m.ToString(style.Format);
                case "Negative":
                    return (-1234.12345m).ToString(style.Format);
                case "Zero":
                    return 0m.ToString(style.Format);
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The previews are one-way, so nothing is converted back.
            return null;
        }
    }

    public class DateTimeStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTimeContentStyle style)) return null;
            // With no format, the sample moment uses the current culture's default pattern.
            if (string.IsNullOrEmpty(style.Format))
            {
                return new DateTime(2010, 06, 26, 16, 15, 05).ToString(CultureInfo.CurrentCulture);
            }
            // With a format but no culture name, the current thread culture applies. Otherwise the
            // named culture is looked up, and CultureInfo.GetCultureInfo throws for an unknown
            // name.
            if (string.IsNullOrEmpty(style.Culture))
            {
                return new DateTime(2010, 06, 26, 16, 15, 05).ToString(style.Format);
            }
            else return new DateTime(2010, 06, 26, 16, 15, 05).ToString(style.Format, CultureInfo.GetCultureInfo(style.Culture));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Like the decimal preview, this converter only works one way.
            return null;
        }
    }

}

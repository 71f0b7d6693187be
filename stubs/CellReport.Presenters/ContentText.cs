// A stand-in of the report library's presenters written for this editor (a renderer, not rebuilt:
// a plain stand-in that lets the editor's code run): the text a cell's content shows.
using System.Linq;
using CellReport.Core.Contents;

namespace CellReport.Presenters
{
    internal static class ContentText
    {
        /// <summary>
        /// Текст текстового, числового контента или даты; у коллекции - первого такого контента
        /// </summary>
        public static string Get(BaseContent content)
        {
            switch (content)
            {
                case TextContent text:
                    return text.Text ?? "";
                case DecimalContent number:
                    return number.Value.ToString(((DecimalContentStyle)number.GetStyle()).Format);
                case DateTimeContent date:
                    return date.Value.ToString(((DateTimeContentStyle)date.GetStyle()).Format);
                case CollectionContent collection:
                    return collection.GetContents().Select(Get).FirstOrDefault(t => t != null);
                default:
                    return null;
            }
        }
    }
}

/*
 * The part of EditorState that finds a cell's contents: the content itself, or each content of
 * its CollectionContent.
 */
namespace CellReport.Editor.ViewModel
{
    using Core;
    using Core.Contents;
    using System.Collections.Generic;
    using System.Linq;

    public partial class EditorState
    {
        /// <summary>
        /// Контент ячейки точно типа T; null, если его нет или нет ячейки
        /// </summary>
        private static T GetContent<T>(Cell cell) where T : BaseContent
        {
            return (T)GetContents(cell).FirstOrDefault(c => c.GetType() == typeof(T));
        }

        /// <summary>
        /// Контент ячейки, который является T (TextBasedContent для текста, числа и даты)
        /// </summary>
        private static T GetBaseContent<T>(Cell cell) where T : BaseContent
        {
            return GetContents(cell).OfType<T>().FirstOrDefault();
        }

        private static IEnumerable<BaseContent> GetContents(Cell cell)
        {
            if (cell?.Content is CollectionContent collection)
                return collection.GetContents();
            return cell?.Content == null ? Enumerable.Empty<BaseContent>() : new[] { cell.Content };
        }
    }
}

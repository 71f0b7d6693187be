/*
 * Holds one schema validation problem: its line and column position and two message strings. It
 * has no logic, so callers set and read all four properties directly.
 */
namespace CellReport.Editor.ViewModel
{
    public class SchemaError
    {
        #region ========  Properties  ========

        /// <summary>
        /// Номер строки, при проверке схемы
        /// </summary>
        public int LineNumber { get; set; }
        /// <summary>
        /// Номер столбца, при проверке схемы
        /// </summary>
        public int LinePosition { get; set; }
        /// <summary>
        /// Сообщение об ошибке, при проверке схемы
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Сообщение
        /// </summary>
        public string Error { get; set; }

        #endregion
    }
}

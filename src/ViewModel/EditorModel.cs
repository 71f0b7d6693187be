/*
 * Static members give any code one shared set of editor controls, editor state and schema errors.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;

namespace CellReport.Editor.ViewModel
{
    public class EditorModel
    {
        public static TabControl MainTabControl;
        public static TabItem CodeTab;
        public static TabItem DesignerTab;
        public static Panel ReportContainer;
        public static TextEditor Editor;
        public static EditorState State { get; set; }
        /// <summary>
        /// Both mode checks are false while MainTabControl is null or some other tab is selected.
        /// </summary>
        public static bool IsCodeMode => MainTabControl?.SelectedItem == CodeTab;
        public static bool IsDesignMode => MainTabControl?.SelectedItem == DesignerTab;

        /// <summary>
        /// Observable, so bound views update as errors are added or removed.
        /// </summary>
        public static ObservableCollection<SchemaError> CodeErrors = new ObservableCollection<SchemaError>();
    }
}

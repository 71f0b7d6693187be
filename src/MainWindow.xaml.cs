/*
 * The editor's main window: it hands its tab control, designer panel and code editor to EditorModel,
 * makes a new EditorState its data context and switches the report between the designer and the
 * code when the tab changes.
 */
using System.Windows;
using System.Windows.Controls;
using CellReport.Editor.CodeEditor;
using CellReport.Editor.ViewModel;

namespace CellReport.Editor
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            EditorModel.MainTabControl = MainTabControl;
            EditorModel.DesignerTab = DesignerTab;
            EditorModel.CodeTab = CodeTab;
            EditorModel.ReportContainer = ReportContainer;
            EditorModel.Editor = Editor;
            EditorModel.State = new EditorState();
            DataContext = EditorModel.State;

            XmlCodeCompleteHelper.ApplyTo(Editor);
        }

        private void MainTabControlOnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != MainTabControl)
            {
                return;
            }

            if (EditorModel.IsCodeMode)
            {
                EditorCommands.SwitchEditorToCodeMode();
            }
            else if (EditorModel.IsDesignMode)
            {
                EditorCommands.SwitchEditorToDesignMode();
            }
        }

        private void CopyContentOnClick(object sender, RoutedEventArgs e)
        {
            if (EditorModel.State?.Manager != null && EditorModel.IsDesignMode)
            {
                CopyManager.CopyContent();
            }
        }
    }
}

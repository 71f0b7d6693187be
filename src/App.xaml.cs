/*
 * The editor's application: it opens the main window (StartupUri in App.xaml).
 */
using System.Windows;

namespace CellReport.Editor
{
    public partial class App : Application
    {
    }
}

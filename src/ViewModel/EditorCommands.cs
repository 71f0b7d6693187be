/*
 * Exposes the editor's menu and toolbar actions as cached DelegateCommand objects that all read
 * and change the shared static EditorModel. Each public property goes through GetCommand, which
 * builds a command the first time its name is asked for and hands back that same instance
 * afterwards. Commands that edit cells, contents, params or sections run their change between
 * State.BeginUpdate and State.EndUpdate, then assign CurrentCell, CurrentContent or CurrentSection
 * again so the bound panels read the new values. Creating, opening, importing and returning from
 * the XML view all end in ApplyReport, which installs a new DisplayPresenter and restarts the undo
 * history. The XML view is filled by SwitchEditorToCodeMode, which serializes the manager, and
 * SwitchEditorToDesignMode parses it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Editor.Import;
using CellReport.Presenters.Wpf;
using ICSharpCode.AvalonEdit.Document;
using Microsoft.Win32;
using CellReport.Presenters.WinForms;

namespace CellReport.Editor.ViewModel
{
    
    public static class EditorCommands
    {
        /// <summary>
        /// Cache of built commands, keyed by the name passed to GetCommand with the default
        /// case-sensitive comparer. The first command registered under a name is kept, so two
        /// properties that pass the same name would share one command.
        /// </summary>
        private static readonly Dictionary<string, DelegateCommand> Commands = new Dictionary<string, DelegateCommand>();

        /// <summary>
        /// Enabled only when a report manager is loaded and the XML code view is not active; a null
        /// State gives false through the null-conditional.
        /// </summary>
        private static bool IsDefaultEnabled() =>  EditorModel.State?.Manager != null && !EditorModel.IsCodeMode;

        /// <summary>
        /// On a later call for a name already cached, the action and canExecute passed in are
        /// ignored and the cached command is returned. Each read of a property builds new lambdas,
        /// but only the first set is used. With no canExecute, the one-argument DelegateCommand
        /// constructor is used.
        /// </summary>
        private static DelegateCommand GetCommand(string name, Action action, Func<bool> canExecute = null)
        {
            DelegateCommand command;
            if (!Commands.TryGetValue(name, out command))
            {
                command = canExecute == null ? new DelegateCommand(action) : new DelegateCommand(action, canExecute);
                Commands.Add(name, command);
            }
            return command;
        }

        public static DelegateCommand Create => GetCommand(
            "create",
            () =>
            {
                EditorModel.DesignerTab.IsSelected = true;
                // Clearing the file name makes the next Save open the save dialog instead of
                // writing over an earlier file.
                EditorModel.State.FileName = null;
                var manager = new CellManager();
                // Each new report references DefaultStyles.xml as an external style through a file
                // URI.
                manager.AddExternalStyle(new ExternalStyle("file://DefaultStyles.xml"));
                ApplyReport(manager);
            });

        public static DelegateCommand Open => GetCommand("open", () =>
        {
            var openDialog = new OpenFileDialog
            {
                Filter = "CellReport шаблон|*.tcr;*.tcrp|Все файлы (*.*)|*.*",
                FilterIndex = 1
            };
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel.
            if (openDialog.ShowDialog() == true)
            {
                EditorModel.DesignerTab.IsSelected = true;
                var template = new CellTemplate();
                // If Load throws, the exception leaves this command before FileName is set, so the
                // previous file name stays in State.
                template.Load(openDialog.FileName);
                EditorModel.State.FileName = openDialog.FileName;
                ApplyReport(template.Manager);
            }
        });

        public static DelegateCommand Import => GetCommand("import", () =>
        {
            var openDialog = new OpenFileDialog
            {
               Filter = "Excel (*.xlsx)|*.xlsx"
            };
            if (openDialog.ShowDialog() == true)
            {
                EditorModel.DesignerTab.IsSelected = true;
                // ExcelImporter.Import returns null when the workbook could not be read, which the
                // else branch reports.
                var manager = ExcelImporter.Import(openDialog.FileName);

                if (manager != null)
                {
                    // The template name is the workbook's folder and base name with a .tcr
                    // extension, so C:\r\sales.xlsx becomes C:\r\sales.tcr. Because FileName is
                    // now set, a plain Save writes there directly without showing a dialog.
                    EditorModel.State.FileName = Path.Combine(Path.GetDirectoryName(openDialog.FileName),
                        Path.GetFileNameWithoutExtension(openDialog.FileName) + ".tcr");
                    ApplyReport(manager);
                }
                else
                {
                    MessageBox.Show("Не удалось импортировать шаблон, возможно файл занят другим приложением");
                }
            }
        });

        /// <summary>
        /// Shared end step of every load path: builds a presenter that draws the manager into
        /// ReportContainer with the cursor at currentCell (a default-constructed CellLocation when
        /// none is given). It then clears the undo history and records the loaded report as its
        /// first state. The order matters: running AddCurrentState before Clear would wipe the
        /// state just recorded, and Undo could not return to the report as loaded.
        /// </summary>
        public static void ApplyReport(CellManager manager, CellLocation currentCell = new CellLocation())
        {
            EditorModel.ReportContainer.Focus();
            var presenter =  new DisplayPresenter(manager, EditorModel.ReportContainer)
            {
                CurrentCell = currentCell
            };
            EditorModel.State.Presenter = presenter;
            EditorModel.State.Clear();
            EditorModel.State.AddCurrentState();
        }

        /// <summary>
        /// Save and SaveAs share SaveReport; the flag decides whether the dialog is forced even
        /// when a file name is already known.
        /// </summary>
        public static DelegateCommand Save => GetCommand(
            "save",
            () => SaveReport(false),
            IsDefaultEnabled
            );

        public static DelegateCommand SaveAs => GetCommand(
            "SaveAs",
            () => SaveReport(true), 
            IsDefaultEnabled
            );

        /// <summary>
        /// The dialog is shown when no file name is known yet or when saveAs is true. If it is
        /// cancelled, the method returns before saving and the previous FileName stays in place.
        /// The file format then follows only the final extension.
        /// </summary>
        private static void SaveReport(bool saveAs)
        {
            var needSave = string.IsNullOrEmpty(EditorModel.State.FileName);
            
            if (needSave || saveAs)
            {
                var filterIndex = 1;
                if (!needSave)
                {
                    // Preselects the filter that matches the current name: a name ending in tcrp
                    // (any case) gives index 2, anything else index 1. The test omits the dot, so
                    // any name ending in those four letters selects the packed filter.
                    filterIndex = EditorModel.State.FileName.ToLower().EndsWith("tcrp") ? 2 : 1;
                }
                var saveDialog = new SaveFileDialog
                {
                    Filter = "CellReport шаблон (*.tcr)|*.tcr|CellReport шаблон упакованный (*.tcrp)|*.tcrp|Все файлы (*.*)|*.*",
                    FilterIndex = filterIndex
                };

                if (!needSave)
                {
                    // An existing name seeds the dialog's folder and file name, so Save As starts
                    // from the current file.
                    saveDialog.InitialDirectory = Path.GetDirectoryName(EditorModel.State.FileName);
                    saveDialog.FileName = Path.GetFileName(EditorModel.State.FileName);
                }

                if (saveDialog.ShowDialog() == true)
                {
                    // FileName is updated before the write, so it keeps the new name even if the
                    // save below fails.
                    EditorModel.State.FileName = saveDialog.FileName;
                }
                else
                {
                    return;
                }
                
            }
            var template = new CellTemplate(EditorModel.State.Manager);

            try
            {
                // Only a .tcrp extension, in any case, gives the packed format. .tcr, any other
                // extension, or none (GetExtension then returns an empty string) give the default
                // format.
                template.Save(EditorModel.State.FileName,
                    Path.GetExtension(EditorModel.State.FileName)?.ToUpper() == ".TCRP" ? TemplateType.Package : TemplateType.Default);

            }
            catch (Exception e)
            {
                // A failed save is reported in a message box and not rethrown.
                MessageBox.Show("При сохранении произошла ошибка." + Environment.NewLine + e.Message);
            }
        }

        /// <summary>
        /// A new PrintPresenter is made over the current manager on each execution, so it always
        /// prints the report as it is at that moment.
        /// </summary>
        public static DelegateCommand Print => GetCommand("Print",
            () => new PrintPresenter(EditorModel.State.Manager).CustomPrint(),
            IsDefaultEnabled
            );

        public static DelegateCommand PrintPreview => GetCommand("PrintPreview",
            () => new PrintPresenter(EditorModel.State.Manager).ShowPreviewDialog(),
            IsDefaultEnabled
            );

        /// <summary>
        /// Ends the process immediately with exit code 0; this command itself asks nothing about
        /// unsaved changes.
        /// </summary>
        public static DelegateCommand Exit => GetCommand("Exit",
            () => Environment.Exit(0)
            );

        /// <summary>
        /// In design mode Undo steps back through the report history kept by State. In any other
        /// mode it goes to the AvalonEdit text editor's own undo stack. The canExecute check
        /// follows the same split.
        /// </summary>
        public static DelegateCommand Undo => GetCommand("Undo",
            () =>
            {
                if (EditorModel.IsDesignMode)
                {
                    EditorModel.State?.Undo();
                }
                else
                {
                    EditorModel.Editor.Undo();
                }
            },
            ()=>
            {
                if (EditorModel.IsDesignMode)
                {
                    return EditorModel.State?.CanUndo() ?? false;
                }
                return EditorModel.Editor.CanUndo;
            });

        /// <summary>
        /// Mirrors Undo, routing to the State history in design mode and to the text editor's redo
        /// stack otherwise.
        /// </summary>
        public static DelegateCommand Redo => GetCommand("Redo",
            () =>
            {
                if (EditorModel.IsDesignMode)
                {
                    EditorModel.State?.Redo();
                }
                else
                {
                    EditorModel.Editor.Redo();
                }
            },
            () =>
            {
                if (EditorModel.IsDesignMode)
                {
                    return EditorModel.State?.CanRedo() ?? false;
                }
                return EditorModel.Editor.CanRedo;
            });

        public static DelegateCommand Copy => GetCommand("Copy", 
            ()=> CopyManager.Copy(),
            IsDefaultEnabled
        );
        public static DelegateCommand Cut => GetCommand("Cut", () =>
        {
            EditorModel.State.BeginUpdate();
            CopyManager.Cut();
            EditorModel.State.EndUpdate();
            // Assigning CurrentCell to itself runs its setter again, so views that show the
            // current cell read it again after the cells changed.
            EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
        },
            IsDefaultEnabled
        );
        public static DelegateCommand Paste => GetCommand("Paste", () =>
        {
                EditorModel.State.BeginUpdate();
                CopyManager.Paste();
                EditorModel.State.EndUpdate();
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
            },
            () => IsDefaultEnabled() && CopyManager.HasData
            );

        public static DelegateCommand DeleteRows => GetCommand("DeleteRows", () =>
            {
                EditorModel.State.BeginUpdate();
                // With a selection the whole selected row range is deleted; without one, only the
                // row under the cursor.
                if (EditorModel.State.Presenter.HaveSelection())
                {
                    var startSelection = EditorModel.State.Presenter.GetStartSelection();
                    var endSelection = EditorModel.State.Presenter.GetEndSelection();
                    EditorModel.State.Presenter.ClearSelection();
                    // The count includes both ends: a selection from row 3 to row 5 removes 3 rows
                    // starting at row 3. AskAboutSections opens its dialog here, once per command.
                    EditorModel.State.Presenter.Manager.DeleteRows(startSelection.Row,
                        endSelection.Row - startSelection.Row + 1, AskAboutSections());
                }
                else
                {
                    EditorModel.State.Presenter.Manager.DeleteRows(EditorModel.State.Presenter.CurrentCell.Row, 1,
                        AskAboutSections());
                }

                // Moves the cursor back inside the grid if its row no longer exists. With 10 rows
                // and the cursor on row 9, deleting row 9 leaves RowsCount 9, so the cursor moves
                // to row 8 and keeps its column.
                if (EditorModel.State.Presenter.CurrentCell.Row >= EditorModel.State.Presenter.Manager.RowsCount)
                {
                    EditorModel.State.Presenter.CurrentCell = new CellLocation()
                    {
                        Row = EditorModel.State.Presenter.Manager.RowsCount - 1,
                        Column = EditorModel.State.Presenter.CurrentCell.Column
                    };
                }
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        /// <summary>
        /// Column version of DeleteRows: deletes the selected column range or the cursor's column,
        /// then moves the cursor to the last column if its column is now past the end.
        /// </summary>
        public static DelegateCommand DeleteColumns => GetCommand("DeleteColumns", () =>
            {
                EditorModel.State.BeginUpdate();
                if (EditorModel.State.Presenter.HaveSelection())
                {
                    var startSelection = EditorModel.State.Presenter.GetStartSelection();
                    var endSelection = EditorModel.State.Presenter.GetEndSelection();
                    EditorModel.State.Presenter.ClearSelection();

                    EditorModel.State.Presenter.Manager.DeleteColumns(startSelection.Column,
                        endSelection.Column - startSelection.Column + 1, AskAboutSections());
                }
                else
                {
                    EditorModel.State.Presenter.Manager.DeleteColumns(EditorModel.State.Presenter.CurrentCell.Column, 1,
                        AskAboutSections());
                }
                
                if (EditorModel.State.Presenter.CurrentCell.Column >= EditorModel.State.Presenter.Manager.ColumnsCount)
                {
                    EditorModel.State.Presenter.CurrentCell = new CellLocation()
                    {
                        Row = EditorModel.State.Presenter.CurrentCell.Row,
                        Column = EditorModel.State.Presenter.Manager.ColumnsCount - 1
                    };
                
                }
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;

            EditorModel.State.EndUpdate();
        },
            IsDefaultEnabled
            );

        /// <summary>
        /// Asks whether sections lying in the affected cells should have their size or position
        /// changed. Yes returns true, and the insert and delete commands pass that flag to the
        /// CellManager.
        /// </summary>
        private static bool AskAboutSections()
        {
            return MessageBox.Show("Изменить размеры или положение секции находящиеся в затронутых ячейках?", "Секции", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Inserts one row at the cursor's row index, so the new row takes that index and the
        /// current row moves down by one.
        /// </summary>
        public static DelegateCommand AddRows => GetCommand("addRows", () =>
            {
                EditorModel.State.BeginUpdate();
                EditorModel.State.Presenter.Manager.InsertRows(EditorModel.State.Presenter.CurrentCell.Row, 1, AskAboutSections());
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        /// <summary>
        /// Inserts one row just below the cursor: with the cursor on row 4 the new row gets index
        /// 5.
        /// </summary>
        public static DelegateCommand AddRowsAfter => GetCommand("addRowsAfter", () =>
            {
                EditorModel.State.BeginUpdate();
                EditorModel.State.Presenter.Manager.InsertRows(EditorModel.State.Presenter.CurrentCell.Row + 1, 1, AskAboutSections());
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        /// <summary>
        /// Inserts one column at the cursor's column index, moving the current column one place to
        /// the right.
        /// </summary>
        public static DelegateCommand AddColumns => GetCommand("AddColumns", () =>
            {
                EditorModel.State.BeginUpdate();
                EditorModel.State.Presenter.Manager.InsertColumns(EditorModel.State.Presenter.CurrentCell.Column, 1, AskAboutSections());
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        /// <summary>
        /// Inserts one column just right of the cursor: with the cursor in column 2 the new column
        /// gets index 3.
        /// </summary>
        public static DelegateCommand AddColumnsAfter => GetCommand("AddColumnsAfter", () =>
            {
                EditorModel.State.BeginUpdate();
                EditorModel.State.Presenter.Manager.InsertColumns(EditorModel.State.Presenter.CurrentCell.Column + 1, 1, AskAboutSections());
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        /// <summary>
        /// Each Add*Content command builds a new content of its type over the current manager and
        /// passes it to ContentHelper.AddContent. The steps around that call are the same in all
        /// six.
        /// </summary>
        public static DelegateCommand AddTextContent => GetCommand("AddTextContent", () =>
            {
                EditorModel.State.BeginUpdate();
                ContentHelper.AddContent(new TextContent(EditorModel.State.Manager));
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;

                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        public static DelegateCommand AddDecimalContent => GetCommand("AddDecimalContent", () =>
            {
                EditorModel.State.BeginUpdate();
                ContentHelper.AddContent(new DecimalContent(EditorModel.State.Manager));
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        public static DelegateCommand AddDateTimeContent => GetCommand("AddDateTimeContent", () =>
            {
                EditorModel.State.BeginUpdate();
                ContentHelper.AddContent(new DateTimeContent(EditorModel.State.Manager));
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        public static DelegateCommand AddBarCodeContent => GetCommand("AddBarCodeContent", () =>
            {
                EditorModel.State.BeginUpdate();
                // Barcode content starts as Code128.
                ContentHelper.AddContent(new BarCodeContent(EditorModel.State.Manager, BarCodeType.Code128));
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        public static DelegateCommand AddImageContent => GetCommand("AddImageContent", () =>
            {
                EditorModel.State.BeginUpdate();
                ContentHelper.AddContent(new ImageContent(EditorModel.State.Manager));
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        public static DelegateCommand AddActionContent => GetCommand("AddActionContent", () =>
        {
            EditorModel.State.BeginUpdate();
            // Action content starts with its Type set to File.
            ContentHelper.AddContent(new ActionContent(EditorModel.State.Manager){Type = ActionType.File});
            EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
            EditorModel.State.EndUpdate();
        },
        IsDefaultEnabled
        );

        /// <summary>
        /// Deletes every cell in the selected rectangle, or only the current cell when nothing is
        /// selected. Both loop bounds are inclusive: rows 1 to 2 by columns 1 to 3 gives six
        /// DeleteCell calls, column by column.
        /// </summary>
        public static DelegateCommand DeleteCell => GetCommand("DeleteCell", () =>
            {
                EditorModel.State.BeginUpdate();

                // Without a selection, start and end are the same location, so the loops below run
                // exactly once.
                var startLocation = EditorModel.State.CurrentCell;
                var endLocation = EditorModel.State.CurrentCell;
                if (EditorModel.State.Presenter.HaveSelection())
                {
                    startLocation = EditorModel.State.Presenter.GetStartSelection();
                    endLocation = EditorModel.State.Presenter.GetEndSelection();
                    EditorModel.State.Presenter.ClearSelection();
                }

                for (var col = startLocation.Column; col <= endLocation.Column; col++)
                {
                    for (var row = startLocation.Row; row <= endLocation.Row; row++)
                    {
                        EditorModel.State.Manager.DeleteCell(row, col);
                    }
                }

                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        /// <summary>
        /// Clears only the content of each cell in the range and keeps the cell itself. Positions
        /// where GetCell returns null, or cells that have no content, are skipped by the
        /// null-conditional check.
        /// </summary>
        public static DelegateCommand DeleteContent => GetCommand("DeleteContent", () =>
            {
                EditorModel.State.BeginUpdate();

                var startLocation = EditorModel.State.CurrentCell;
                var endLocation = EditorModel.State.CurrentCell;
                if (EditorModel.State.Presenter.HaveSelection())
                {
                    startLocation = EditorModel.State.Presenter.GetStartSelection();
                    endLocation = EditorModel.State.Presenter.GetEndSelection();
                    EditorModel.State.Presenter.ClearSelection();
                }

                for (var col = startLocation.Column; col <= endLocation.Column; col++)
                {
                    for (var row = startLocation.Row; row <= endLocation.Row; row++)
                    {
                        var cell = EditorModel.State.Manager.GetCell(row, col);
                        if (cell?.Content != null)
                        {
                            cell.Content = null;
                        } 
                    }
                }

                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        public static DelegateCommand AddParam => GetCommand("AddParam", ()=>
                {
                    EditorModel.State.BeginUpdate();
                    // A new param is added only when a content is selected. The name "Новый" means
                    // "New" and is meant to be renamed by the user.
                    if (EditorModel.State.CurrentContent != null)
                    {
                        var param = new Param(EditorModel.State.Manager, EditorModel.State.CurrentContent) { Name="Новый"};
                        EditorModel.State.CurrentContent.AddParam(param);
                    }

                    // Assigning CurrentContent to itself makes the param list of that content show
                    // the change; it also runs when nothing was added.
                    EditorModel.State.CurrentContent = EditorModel.State.CurrentContent;
                    EditorModel.State.EndUpdate();
                },
            IsDefaultEnabled
            );


        public static DelegateCommand DeleteParam => GetCommand("DeleteParam", () =>
            {
                EditorModel.State.BeginUpdate();
                // Both a content and one of its params must be selected; otherwise the command
                // only refreshes CurrentContent.
                if (EditorModel.State.CurrentContent != null && EditorModel.State.CurrentParam!=null)
                {
                    EditorModel.State.CurrentContent.RemoveParam(EditorModel.State.CurrentParam);
                }

                EditorModel.State.CurrentContent = EditorModel.State.CurrentContent;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        public static DelegateCommand AddSection => GetCommand("AddSection", () =>
            {
                EditorModel.State.BeginUpdate();
                // A new section starts with the name "Новая" ("New") and no bounds set here;
                // SetSectionBounds places it afterwards.
                var section = new TemplateSection()
                {
                    Name = "Новая"
                };
                EditorModel.State.Manager.AddSection(section);
                // явно сбросим поле свойства, чтобы оно обновилось для показа
                EditorModel.State.Sections = null;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        public static DelegateCommand DeleteSection => GetCommand("DeleteSection", () =>
            {
                EditorModel.State.BeginUpdate();
                if (EditorModel.State.CurrentSection != null)
                {
                    EditorModel.State.Manager.RemoveSection(EditorModel.State.CurrentSection);
                    // явно сбросим поле свойства, чтобы оно обновилось для показа
                    EditorModel.State.Sections = null;
                    // Clearing the selection keeps CurrentSection from pointing at a section the
                    // manager no longer holds.
                    EditorModel.State.CurrentSection = null;
                }
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        /// <summary>
        /// Fits the current section to the selection rectangle, whichever direction the selection
        /// was dragged. Min and max order the corners: dragging from row 8, column 5 to row 2,
        /// column 1 gives Left 1, Top 2, Right 5, Bottom 8.
        /// </summary>
        public static DelegateCommand SetSectionBounds => GetCommand("SetSectionBounds", () =>
            {
                EditorModel.State.BeginUpdate();
                if (EditorModel.State.CurrentSection != null)
                {
                    var left = Math.Min(EditorModel.State.Presenter.StartSelection.Column,
                        EditorModel.State.Presenter.EndSelection.Column);
                    var top = Math.Min(EditorModel.State.Presenter.StartSelection.Row,
                        EditorModel.State.Presenter.EndSelection.Row);
                    var right = Math.Max(EditorModel.State.Presenter.StartSelection.Column,
                        EditorModel.State.Presenter.EndSelection.Column);
                    var bottom = Math.Max(EditorModel.State.Presenter.StartSelection.Row,
                        EditorModel.State.Presenter.EndSelection.Row);

                    EditorModel.State.CurrentSection.Left = left;
                    EditorModel.State.CurrentSection.Top = top;
                    EditorModel.State.CurrentSection.Right = right;
                    EditorModel.State.CurrentSection.Bottom = bottom;

                    var section = EditorModel.State.CurrentSection;
                    // Setting null and then the same section again makes the setter see a real
                    // change, so the section's new bounds are shown; assigning the same reference
                    // once might not.
                    EditorModel.State.CurrentSection = null;
                    EditorModel.State.CurrentSection = section;
                }
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );


        /// <summary>
        /// With a selection, the cell under the cursor (or a new empty cell) is placed at the
        /// selection's top-left corner and given a span covering the selection. Without a
        /// selection, the span of the cell under the cursor is replaced by a default CellSpan.
        /// </summary>
        public static DelegateCommand MergeCells => GetCommand("MergeCells", () =>
            {
                EditorModel.State.BeginUpdate();
                if (EditorModel.State.Presenter.HaveSelection())
                {
                    var startSelection = EditorModel.State.Presenter.GetStartSelection();
                    var endSelection = EditorModel.State.Presenter.GetEndSelection();
                    var currentCell =
                        EditorModel.State.Manager.GetCell(EditorModel.State.Presenter.CurrentCell.Row,
                            EditorModel.State.Presenter.CurrentCell.Column);
                    if (currentCell != null)
                    {
                        // CreateCell receives the existing cell, so its data is carried to the
                        // top-left corner even when the cursor was somewhere else in the
                        // selection.
                        currentCell = EditorModel.State.Presenter.Manager.CreateCell(startSelection.Row,
                            startSelection.Column, currentCell);
                    }
                    else
                    {
                        currentCell = EditorModel.State.Presenter.Manager.CreateCell(startSelection);
                    }

                    // The span holds extra rows and columns, not totals: rows 2 to 4 and columns 1
                    // to 3 give RowSpan 2 and ColSpan 2.
                    currentCell.Span = new CellSpan()
                    {
                        RowSpan = endSelection.Row - startSelection.Row,
                        ColSpan = endSelection.Column - startSelection.Column
                    };

                    EditorModel.State.Presenter.ClearSelection();
                    // The cursor moves to the top-left corner, where the merged cell now lives.
                    EditorModel.State.Presenter.CurrentCell = startSelection;
                }
                else
                {
                    if (EditorModel.State.Presenter.Manager.GetCell(EditorModel.State.Presenter.CurrentCell) != null)
                    {
                        var currentCell =
                            EditorModel.State.Presenter.Manager.GetCell(EditorModel.State.Presenter.CurrentCell);
                        currentCell.Span = new CellSpan();
                    }
                }
                EditorModel.State.CurrentCell = EditorModel.State.CurrentCell;
                EditorModel.State.EndUpdate();
            },
            IsDefaultEnabled
            );

        public static DelegateCommand Find => GetCommand("Find", () =>
        {
            // Design mode opens the presenter's find dialog, and code mode opens the AvalonEdit
            // find dialog; the two checks are separate.
            if (EditorModel.IsDesignMode)
            {
                EditorModel.State.Presenter.ShowFindDialog();
            }

            if (EditorModel.IsCodeMode)
            {
                FindAndReplaceDialog.ShowForFind(EditorModel.Editor);
            }
        },
            () => (EditorModel.State?.Manager != null && (EditorModel.IsDesignMode || EditorModel.IsCodeMode))
        );

        /// <summary>
        /// Replace exists only for the XML text, so the command is enabled only in code mode.
        /// </summary>
        public static DelegateCommand FindAndReplace => GetCommand("FindAndReplace", () =>
        {
            if (EditorModel.IsCodeMode)
            {
                FindAndReplaceDialog.ShowForReplace(EditorModel.Editor);
            }
        },
            () => (EditorModel.State?.Manager != null && (EditorModel.IsCodeMode))
        );

        /// <summary>
        /// Switches to the code tab, fills the editor with the template XML, and then selects the
        /// &lt;Row&gt; element of the row the cursor is on in the designer.
        /// </summary>
        public static DelegateCommand FindInCode => GetCommand("FindInCode", () =>
                {
                    EditorModel.CodeTab.IsSelected = true;

                    SwitchEditorToCodeMode();
                    // The search runs 500 ms later. FromCurrentSynchronizationContext schedules
                    // the continuation on the UI thread, which it needs to touch the editor.
                    Task.Delay(500).ContinueWith(_ =>
                    {
                        var lineIndex = 0;
                        var target = EditorModel.State.Presenter.CurrentCell.Row;
                        // Starts at -1 so the first <Row line counts as row 0; an Index attribute
                        // overrides the count, because rows can be skipped in the XML.
                        var currentRow = -1;
                        var lines = EditorModel.Editor.Text.Split('\n');
                        var start = 0;
                        var end = 0;
                        foreach (var line in lines)
                        {
                            var lineText = line.Replace("\r", "");
                            // Counts only opening <Row lines, and only until the target row is
                            // reached. The tag must fit on one line so it can be parsed once it is
                            // closed artificially.
                            if (lineText.Contains("<Row") && currentRow != target && start == 0)
                            {
                                currentRow++;
                                // A start tag is made into a complete element by adding </Row>; a
                                // self-closing tag is parsed as it stands.
                                var row = XElement.Parse(lineText.EndsWith("/>") ? lineText : lineText + "</Row>");
                                if (row.Attribute("Index") != null)
                                {
                                    currentRow = Convert.ToInt32(row.Attribute("Index").Value);
                                }
                            }

                            if (currentRow == target && start == 0)
                            {
                                start = lineIndex + 1;
                            }

                            // Lines that neither close a row nor are a self-closing <Row/> are
                            // passed over. The first closing line after the match ends the range:
                            // with start 11 and </Row> at index 14, end becomes 15.
                            if (!lineText.Contains("</Row") && (!lineText.Contains("<Row") || !lineText.EndsWith("/>")))
                            {
                                lineIndex++;
                                continue;
                            }

                            if (start == 0)
                            {
                                lineIndex++;
                                continue;
                            }
                           
                            end = lineIndex + 1;
                            break;
                        }

                        // If the cursor's row has no element in the XML, nothing is selected or
                        // scrolled.
                        if (start == 0)
                            return;
                        var startLine = EditorModel.Editor.Document.GetLineByNumber(start);
                        var endLine = EditorModel.Editor.Document.GetLineByNumber(end);

                        // The selection runs from the start of the first line to the end of the
                        // last, without the last line break.
                        EditorModel.Editor.Select(startLine.Offset, endLine.Offset + endLine.Length - startLine.Offset);
                        // The offset treats every line as DefaultLineHeight tall: at 15 pixels per
                        // line and start 11 it scrolls to 150, which brings the row near the top
                        // of the view.
                        var pos = EditorModel.Editor.TextArea.TextView.DefaultLineHeight * (start - 1);

                        EditorModel.Editor.ScrollToVerticalOffset(pos);
                        EditorModel.Editor.TextArea.Focus();

                    }, TaskScheduler.FromCurrentSynchronizationContext());
                },
                () => IsDefaultEnabled() && EditorModel.IsDesignMode
            );

        /// <summary>
        /// Needs a presenter; after a failed parse in SwitchEditorToDesignMode the presenter is
        /// null, so the editor text is left as the user typed it.
        /// </summary>
        public static void SwitchEditorToCodeMode()
        {
            if (EditorModel.State.Presenter == null) return;

            var template = new CellTemplate(EditorModel.State.Manager);
            var stream = new MemoryStream();

            // Always writes the default format, even for .tcrp files, because the editor shows
            // plain XML.
            template.Save(stream, TemplateType.Default);
            // The stream must be rewound after writing, or the reader would start at the end and
            // return an empty string.
            stream.Position = 0;

            EditorModel.Editor.Text = new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// Rebuilds the report from the edited XML and gives it to ApplyReport, keeping the cursor
        /// position.
        /// </summary>
        public static void SwitchEditorToDesignMode()
        {
            if (EditorModel.State.Manager == null) return;

            try
            {
                EditorModel.State.AddCurrentState();
                var template = new CellTemplate();

                template.LoadFromXml(EditorModel.Editor.Text);
                var location = EditorModel.State.Presenter?.CurrentCell;
                // Each resource of the old manager is copied by name into the new one.
                foreach (var resource in EditorModel.State.Manager.GetResourceNames())
                {
                    template.Manager.AddResource(resource, EditorModel.State.Manager.GetResource(resource));
                }
                // Presenter?.CurrentCell is nullable, so with no presenter ApplyReport falls back
                // to its default cursor location.
                if (location != null)
                    ApplyReport(template.Manager, location.Value);
                else
                    ApplyReport(template.Manager);
            }
            catch (Exception)
            {
                // Any failure, such as malformed XML, leaves the designer with no presenter, while
                // the old manager stays in State.
                EditorModel.State.Presenter = null;
            }
        }
    }
}

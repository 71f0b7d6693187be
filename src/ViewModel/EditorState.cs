/*
 * Keeps the bindable editor state for a cell report template. It wraps a DisplayPresenter and its
 * CellManager and exposes the current cell's size, markers, contents, font, alignment and styles
 * as properties. Edits are written back through the manager, and the presenter is then asked to
 * redraw. Font and alignment overrides are not written into a style: they are stored as Param
 * entries on the text-based content, whose Target names the style member they replace. Each
 * property change raised by the manager becomes a binary snapshot of the whole template, kept in a
 * static list that Undo and Redo move through. BeginUpdate and EndUpdate fold a batch of changes
 * into one snapshot.
 */
using System.Windows.Media;

namespace CellReport.Editor.ViewModel
{
    using Core;
    using Core.Contents;
    using Helpers;
    using Presenters.Wpf;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;

    public partial class EditorState : ObservableObject
    {
        /// <summary>
        /// Upper bound on stored snapshots. AddCurrentState drops the oldest entries until the
        /// count is below this before appending, so the history never holds more than 2000 streams.
        /// </summary>
        private const int MaxStatesCount = 2000;
        /// <summary>
        /// Undo history shared by every EditorState instance because it is static. Each
        /// MemoryStream holds one binary-saved template. The list owns its streams and disposes
        /// them when they are removed or when Clear runs.
        /// </summary>
        private static readonly List<Stream> States = new List<Stream>();
        /// <summary>
        /// True between BeginUpdate and EndUpdate. While it is set, manager changes only raise
        /// _hasChanges instead of taking a snapshot each.
        /// </summary>
        private static bool _updateMode;
        /// <summary>
        /// Records whether any manager change arrived during the current update batch, so EndUpdate
        /// knows whether a snapshot is needed.
        /// </summary>
        private static bool _hasChanges;
        /// <summary>
        /// Index in States of the snapshot that matches the template being shown, or -1 while the
        /// history is empty. For example, after three snapshots it is 2; one Undo makes it 1, and
        /// Redo is then allowed because 1 &lt; 2.
        /// </summary>
        private static int _current = -1;
        /// <summary>
        /// These collections are created once and refilled by their property getters, so a bound
        /// view always receives the same collection object.
        /// </summary>
        private readonly ObservableRangeCollection<TemplateSection> _sections = new ObservableRangeCollection<TemplateSection>();
        private readonly ObservableRangeCollection<CellStyle> _cellStyles = new ObservableRangeCollection<CellStyle>();
        private readonly ObservableRangeCollection<TextContentStyle> _textStyles = new ObservableRangeCollection<TextContentStyle>();
        private readonly ObservableRangeCollection<DecimalContentStyle> _decimalStyles = new ObservableRangeCollection<DecimalContentStyle>();
        private readonly ObservableRangeCollection<DateTimeContentStyle> _dateTimeStyles = new ObservableRangeCollection<DateTimeContentStyle>();
        private DisplayPresenter _presenter;
        private string _fileName;
        private BaseContent _currentContent;
        private Param _currentParam;
        private TemplateSection _currentSection;
        /// <summary>
        /// Null until a presenter is assigned. For that reason nearly every member below checks
        /// _presenter for null before touching the manager.
        /// </summary>
        public CellManager Manager => _presenter?.Manager;

        /// <summary>
        /// Перерисовать и обновить состояния всех элементов интерфейса
        /// </summary>
        private void TotalUpdate()
        {
            ResetAllProperties();

            // Runs half a second later on the synchronization context captured here, which is
            // normally the UI thread. FromCurrentSynchronizationContext throws
            // InvalidOperationException when the calling thread has no synchronization context.
            System.Threading.Tasks.Task.Delay(500).ContinueWith(_ =>
            {
                var currentCell = CurrentCell;
                // Moving the current cell to None and then back sends the location through the
                // CurrentCell setter twice. Each pass raises every current-cell notification and
                // reselects CurrentContent and CurrentParam for the restored location.
                CurrentCell = CellLocation.None;
                CurrentCell = currentCell;
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Просмотрщик отчета
        /// </summary>
        public DisplayPresenter Presenter
        {
            get => _presenter;
            set
            {
                // Handlers are detached from the old presenter and from the manager it holds right
                // now. When LoadCurrentState assigns the same presenter again, this removes and
                // then re-adds the handlers, so they are never attached twice.
                if (_presenter != null)
                {
                    _presenter.PropertyChanged -= PresenterOnPropertyChanged;

                    _presenter.Manager.PropertyChanged -= ManagerOnPropertyChanged;
                }

                // SetProperty stores the new presenter and raises the Presenter notification
                // through the ObservableObject base.
                SetProperty(ref _presenter, value);

                if (_presenter != null)
                {
                    // The full refresh is scheduled before the handlers are attached. Its delayed
                    // cell reset runs after the subscriptions below are in place.
                    TotalUpdate();

                    _presenter.PropertyChanged += PresenterOnPropertyChanged;
                    _presenter.Manager.PropertyChanged += ManagerOnPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Relays presenter changes to the properties that depend on them. Other property names are
        /// ignored.
        /// </summary>
        private void PresenterOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            switch (propertyChangedEventArgs.PropertyName)
            {
                case nameof(DisplayPresenter.CurrentCell):
                    // The self-assignment runs the CurrentCell setter. It pushes the same location
                    // back to the presenter, raises every current-cell notification and picks the
                    // content and parameter again for the newly focused cell.
                    CurrentCell = CurrentCell;
                    break;
                case nameof(DisplayPresenter.EndSelection):
                    // Selection width, selection height and HaveSelection are all computed from
                    // the selection end, so each of them is announced when it moves.
                    OnPropertyChanged(nameof(SelectionWidth));
                    OnPropertyChanged(nameof(SelectionHeight));
                    OnPropertyChanged(nameof(HaveSelection));
                    break;
            }
        }

        private void ManagerOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Every manager change becomes a history point. Inside a BeginUpdate/EndUpdate batch
            // it is only flagged. Otherwise the whole template is saved at once, after the change,
            // so each snapshot holds the state that follows an edit.
            if(_updateMode)
                _hasChanges = true;
            else
                AddCurrentState();

            // The sender's type decides the reaction. A changed Param needs a redraw. A changed
            // section is assigned to CurrentSection again, which reapplies its rectangle as the
            // presenter selection.
            if (sender is Param)
                Presenter.Update();

            if (sender is TemplateSection)
                CurrentSection = CurrentSection;

            // Column width and row height changes refresh both the single-cell size and the
            // selection size that sums those widths or heights.
            if (sender is CellManager)
                switch (propertyChangedEventArgs.PropertyName)
                {
                    case nameof(CellManager.ColumnWidth):
                        OnPropertyChanged(nameof(CurrentCellWidth));
                        OnPropertyChanged(nameof(SelectionWidth));
                        break;
                    case nameof(CellManager.RowHeight):
                        OnPropertyChanged(nameof(CurrentCellHeight));
                        OnPropertyChanged(nameof(SelectionHeight));
                        break;
                }
        }

        public string FileName
        {
            get => _fileName;
            set => SetProperty(ref _fileName, value);
        }

        /// <summary>
        /// Масштаб, в процентах
        /// </summary>
        public int Scale
        {
            // The presenter keeps scale as a factor, and this property shows it in percent: 1.25
            // reads as 125. Convert.ToInt32 rounds to the nearest integer. Without a presenter the
            // value reads as 100.
            get => _presenter == null ? 100 : Convert.ToInt32(Presenter.Scale * 100);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                // Dividing by 100f converts percent back to a float factor, so 150 becomes 1.5f.
                // An integer division would truncate it.
                Presenter.Scale = value / 100f;
                OnPropertyChanged(nameof(Scale));
                Presenter.Update();
            }
        }

        /// <summary>
        /// Текущая активная ячейка
        /// </summary>
        public CellLocation CurrentCell
        {
            get => _presenter == null ? CellLocation.None : Presenter.CurrentCell;
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                // The location is pushed to the presenter first. Every property below reads
                // Presenter.CurrentCell, so the notifications that follow report values for the
                // new cell.
                Presenter.CurrentCell = value;

                OnPropertyChanged(nameof(CurrentCell));
                OnPropertyChanged(nameof(CurrentCellWidth));
                OnPropertyChanged(nameof(CurrentCellHeight));
                OnPropertyChanged(nameof(CurrentCellAutoHeight));
                OnPropertyChanged(nameof(CurrentCellMarkerForShow));
                OnPropertyChanged(nameof(CurrentCellMarkerForHide));
                OnPropertyChanged(nameof(CurrentCellStyle));
                OnPropertyChanged(nameof(CurrentTextStyle));
                OnPropertyChanged(nameof(CurrentDecimalStyle));
                OnPropertyChanged(nameof(CurrentDateTimeStyle));
                OnPropertyChanged(nameof(CurrentText));
                OnPropertyChanged(nameof(CurrentAutoFitFont));

                OnPropertyChanged(nameof(CurrentCustomFontSize));
                OnPropertyChanged(nameof(CurrentCustomFontFamily));
                OnPropertyChanged(nameof(CurrentCustomFontBold));
                OnPropertyChanged(nameof(CurrentCustomFontItalic));
                OnPropertyChanged(nameof(CurrentCustomFontUnderline));
                OnPropertyChanged(nameof(CurrentCustomFontStrikeout));

                OnPropertyChanged(nameof(CurrentAlignTop));
                OnPropertyChanged(nameof(CurrentAlignMiddle));
                OnPropertyChanged(nameof(CurrentAlignBottom));
                OnPropertyChanged(nameof(CurrentAlignLeft));
                OnPropertyChanged(nameof(CurrentAlignCenter));
                OnPropertyChanged(nameof(CurrentAlignRight));

                OnPropertyChanged(nameof(HasStyledContent));

                OnPropertyChanged(nameof(IsTextableContent));
                OnPropertyChanged(nameof(IsTextContent));
                OnPropertyChanged(nameof(IsDecimalContent));
                OnPropertyChanged(nameof(IsDateTimeContent));
                OnPropertyChanged(nameof(IsBarCodeContent));
                OnPropertyChanged(nameof(IsImageContent));
                OnPropertyChanged(nameof(IsActionContent));
                OnPropertyChanged(nameof(HasContent));
                OnPropertyChanged(nameof(CurrentContents));

                // Both selections are cleared first so nothing from the previous cell survives. A
                // cell without content is left with no current content and no current parameter.
                CurrentParam = null;
                CurrentContent = null;
                if (HasContent)
                {
                    // If the cell has several content entries, the first one that is not an
                    // ActionContent is chosen, and the result is null if every entry is an action.
                    // A single entry is chosen even when it is an action.
                    CurrentContent = (CurrentContents?.Count > 1
                        ? CurrentContents?.FirstOrDefault(c => !(c is ActionContent))
                        : CurrentContents?.FirstOrDefault());
                    // The first parameter of the chosen content is preselected. The CurrentContent
                    // setter has just cleared it.
                    if (ContentParams?.Count > 0)
                        CurrentParam = ContentParams.FirstOrDefault();
                }

                Presenter.Update();
            }
        }

        /// <summary>
        /// Ширина текущей колонки
        /// </summary>
        public float CurrentCellWidth
        {
            // Width of the column that holds the current cell, or 0 without a presenter.
            get => _presenter == null ? 0 : Manager.GetColumnWidth(Presenter.CurrentCell.Column);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                // SelectionWidth is announced before the width is stored. The manager's
                // ColumnWidth handler announces it again when the manager reports that change.
                OnPropertyChanged(nameof(SelectionWidth));
                Manager.SetColumnWidth(Presenter.CurrentCell.Column, value);

                Presenter.Update();
                OnPropertyChanged(nameof(CurrentCellWidth));
            }
        }

        /// <summary>
        /// Высота текущей строки
        /// </summary>
        public float CurrentCellHeight
        {
            // Height of the row that holds the current cell, or 0 without a presenter.
            get => _presenter == null ? 0 : Manager.GetRowHeight(Presenter.CurrentCell.Row);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                OnPropertyChanged(nameof(SelectionHeight));

                Manager.SetRowHeight(Presenter.CurrentCell.Row, value);

                Presenter.Update();
                OnPropertyChanged(nameof(CurrentCellHeight));
            }
        }

        /// <summary>
        /// Автоподбор высоты текущей ячейки
        /// </summary>
        public bool CurrentCellAutoHeight
        {
            // True only when the current row appears in the manager's list of auto-fit rows.
            get => !(_presenter == null) && Manager.GetAutoFitRows().Any(r => r == CurrentCell.Row);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                // The notification is raised both before and after the manager is changed. The
                // second raise makes bindings read the value once it is stored.
                OnPropertyChanged(nameof(CurrentCellAutoHeight));

                Manager.SetAutoFitRow(Presenter.CurrentCell.Row, value);

                Presenter.Update();
                OnPropertyChanged(nameof(CurrentCellAutoHeight));
            }
        }

        /// <summary>
        /// Маркер состояния текущей колонки для отображения
        /// </summary>
        public string CurrentCellMarkerForShow
        {
            // Show marker of the current column, or null without a presenter.
            get => _presenter == null ? null : Manager.GetColumnMarkerForShow(CurrentCell.Column);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                OnPropertyChanged(nameof(CurrentCellMarkerForShow));

                // An empty string is stored as null, so clearing the text box removes the marker
                // instead of storing "".
                Manager.SetColumnMarkerForShow(Presenter.CurrentCell.Column, string.IsNullOrEmpty(value) ? null : value);

                Presenter.Update();
                OnPropertyChanged(nameof(CurrentCellMarkerForShow));
            }
        }

        /// <summary>
        /// Маркер состояния текущей колонки для скрытия
        /// </summary>
        public string CurrentCellMarkerForHide
        {
            get => _presenter == null ? null : Manager.GetColumnMarkerForHide(CurrentCell.Column);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                OnPropertyChanged(nameof(CurrentCellMarkerForHide));

                // Same empty-to-null rule as the show marker, applied to the hide marker of the
                // current column.
                Manager.SetColumnMarkerForHide(Presenter.CurrentCell.Column, string.IsNullOrEmpty(value) ? null : value);

                Presenter.Update();

                OnPropertyChanged(nameof(CurrentCellMarkerForHide));
            }
        }

        public bool HaveSelection
        {
            // True when the presenter has a range selection, or when the current cell is merged. A
            // nonzero ColSpan or RowSpan counts as a selection even though only one cell is
            // focused.
            get => Presenter != null && (Presenter.HaveSelection() ||
                                         Manager.GetCell(Presenter.CurrentCell)?.Span.ColSpan > 0 ||
                                         Manager.GetCell(Presenter.CurrentCell)?.Span.RowSpan > 0);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                // The assigned value is ignored. Assigning only raises the change notification so
                // bindings read the getter again. The same pattern holds for the other setters
                // that ignore their value below.
                OnPropertyChanged(nameof(HaveSelection));
            }
        }

        public float SelectionWidth
        {
            get
            {
                if (_presenter == null)
                {
                    return 0;
                }

                float selectionWidth;
                // With a range selection, the width is the sum of the widths of every column from
                // the start column to the end column, both ends included.
                if (Presenter.HaveSelection())
                {
                    selectionWidth = 0;
                    var startCell = EditorModel.State.Presenter.GetStartSelection();
                    var endCell = EditorModel.State.Presenter.GetEndSelection();
                    for (var colIdx = startCell.Column; colIdx <= endCell.Column; colIdx++)
                    {
                        selectionWidth += Manager.GetColumnWidth(colIdx);
                    }

                    return selectionWidth;
                }

                var cell = Manager.GetCell(CurrentCell);
                if (cell != null)
                {
                    selectionWidth = 0;
                    // Span.ColSpan counts the extra columns beyond the first, so the loop runs
                    // ColSpan + 1 times. For example, a cell at column 2 with ColSpan 1 and widths
                    // 40 and 60 gives 100.
                    for (var colIdx = cell.Location.Column; colIdx <= cell.Location.Column + cell.Span.ColSpan; colIdx++)
                    {
                        selectionWidth += Manager.GetColumnWidth(colIdx);
                    }

                    return selectionWidth;
                }

                // When no cell object exists at the location, the selection is just the current
                // column.
                return CurrentCellWidth;
            }
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                OnPropertyChanged(nameof(SelectionWidth));
            }
        }

        public float SelectionHeight
        {
            get
            {
                if (_presenter == null)
                {
                    return 0;
                }

                float selectionHeight;
                if (Presenter.HaveSelection())
                {
                    selectionHeight = 0;
                    var startCell = EditorModel.State.Presenter.GetStartSelection();
                    var endCell = EditorModel.State.Presenter.GetEndSelection();
                    for (var rowIndex = startCell.Row; rowIndex <= endCell.Row; rowIndex++)
                    {
                        selectionHeight += Manager.GetRowHeight(rowIndex);
                    }

                    return selectionHeight;
                }

                var cell = Manager.GetCell(CurrentCell);
                if (cell != null)
                {
                    selectionHeight = 0;
                    // Same inclusive span rule as SelectionWidth. A cell at row 4 with RowSpan 2
                    // adds the heights of rows 4, 5 and 6.
                    for (var rowIndex = cell.Location.Row; rowIndex <= cell.Location.Row + cell.Span.RowSpan; rowIndex++)
                    {
                        selectionHeight += Manager.GetRowHeight(rowIndex);
                    }

                    return selectionHeight;
                }

                return CurrentCellHeight;
            }
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                OnPropertyChanged(nameof(SelectionHeight));
            }
        }

        #region Custom Font

        private T GetContent<T>() where T:BaseContent
        {
            // Returns null when no cell is focused. Otherwise the cell at the current location is
            // passed to the overload that takes a cell; Manager?. keeps this null when there is no
            // manager.
            return CurrentCell.Equals(CellLocation.None) ? null : GetContent<T>(Manager?.GetCell(CurrentCell));
        }

        public string CurrentText
        {
            // Only TextContent supplies text. Decimal, date-time and other content read as null.
            get => _presenter == null ? null : GetContent<TextContent>()?.Text;
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                var content = GetContent<TextContent>();
                // If the current cell has no text content, the assignment is silently dropped and
                // nothing is raised or redrawn.
                if (content != null)
                {
                    content.Text = value;
                    OnPropertyChanged(nameof(CurrentText));
                    Presenter.Update();
                }
            }
        }

        public bool CurrentAutoFitFont
        {
            // False unless the current cell holds TextContent with AutoSizeFont set.
            get => !(_presenter == null) && (GetContent<TextContent>()?.AutoSizeFont ?? false);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                var content = GetContent<TextContent>();
                if (content != null)
                {
                    content.AutoSizeFont = value;
                    OnPropertyChanged(nameof(CurrentAutoFitFont));
                    Presenter.Update();
                }
            }
        }

        public string CurrentCustomFontSize
        {
            get
            {
                // Returns null without a presenter or without content. It returns "" when the
                // content is not text-based.
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return null;
                }

                var content = GetBaseContent<TextBasedContent>(
                    Manager?.GetCell(CurrentCell));
                if (content != null)
                {
                    // A size override is a Param whose Target is "Style.Font.Size". When it
                    // exists, its string value wins over the style.
                    var sizeParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.Font.Size");
                    if (sizeParam != null)
                        return sizeParam.Value as string;
                    // Without an override, the style's font size is shown rounded to a whole
                    // number: a size of 10.5 reads as "10" under banker's rounding. The cast
                    // throws if the style of a text-based content is not a TextContentStyle.
                    return Convert.ToInt32(((TextContentStyle)content.GetStyle()).Font.Size).ToString();
                }

                return "";
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                var content = GetBaseContent<TextBasedContent>(Manager?.GetCell(CurrentCell));
                if (content != null)
                {
                    var sizeParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.Font.Size");
                    // An empty value, or one equal to the style's rounded size, removes the
                    // override. For example, with a style size of 10, "10" deletes the Param,
                    // while "12" updates it or creates one holding "12".
                    if (value == "" || value == Convert.ToInt32(((TextContentStyle)content.GetStyle()).Font.Size).ToString())
                    {
                        if (sizeParam != null)
                        {
                            content.RemoveParam(sizeParam);
                            // Assigning ContentParams to itself only raises its notification, so
                            // the parameter list rebuilds and shows the removed or added entry.
                            // Changing the value of an existing Param does not raise it.
                            ContentParams = ContentParams;
                        }
                    }
                    else if (sizeParam != null)
                    {
                        sizeParam.Value = value;
                    }
                    else
                    {
                        // The new override belongs to the content and is bound to the editor's
                        // manager through EditorModel.State.
                        sizeParam = new Param(EditorModel.State.Manager, content)
                        {
                            Name = "Шрифт.Размер",
                            Target = "Style.Font.Size",
                            Value = value
                        };
                        content.AddParam(sizeParam);
                        ContentParams = ContentParams;
                    }
                }

                OnPropertyChanged(nameof(CurrentCustomFontSize));
                Presenter.Update();
            }
        }

        public string CurrentCustomFontFamily
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return null;
                }

                var content = GetBaseContent<TextBasedContent>(
                    Manager?.GetCell(CurrentCell));
                if (content != null)
                {
                    // A family override is a Param targeting "Style.Font.Family". Without one, the
                    // style's own family is shown.
                    var familyParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.Font.Family");
                    if (familyParam != null)
                        return familyParam.Value as string;
                    return ((TextContentStyle)content.GetStyle()).Font.Family;
                }
                return "";
            }
            set
            {
                if (_presenter == null || Manager?.GetCell(CurrentCell)?.Content == null)
                {
                    return;
                }

                var content = GetBaseContent<TextBasedContent>(Manager?.GetCell(CurrentCell));
                if (content != null)
                {
                    var familyParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.Font.Family");
                    // An empty value or the style's own family removes the override. Fonts starts
                    // with "" so that choosing that entry clears it.
                    if (value == "" || value == ((TextContentStyle)content.GetStyle()).Font.Family)
                    {
                        if (familyParam != null)
                        {
                            content.RemoveParam(familyParam);
                            ContentParams = ContentParams;
                        }
                    }
                    else if (familyParam != null)
                    {
                        familyParam.Value = value;
                    }
                    else
                    {
                        familyParam = new Param(EditorModel.State.Manager, content)
                        {
                            Name = "Шрифт",
                            Target = "Style.Font.Family",
                            Value = value
                        };
                        content.AddParam(familyParam);
                        ContentParams = ContentParams;
                    }
                }

                OnPropertyChanged(nameof(CurrentCustomFontFamily));
                Presenter.Update();
            }
        }

        public bool CurrentCustomFontBold
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                // Bold, italic, underline and strikeout all share one override Param, handled by
                // GetFontStylePartState and SetFontStylePartState.
                return GetFontStylePartState(nameof(FontStyle.Bold), FontStyle.Bold);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                SetFontStylePartState(value, nameof(FontStyle.Bold), FontStyle.Bold);
                OnPropertyChanged(nameof(CurrentCustomFontBold));
                Presenter.Update();
            }
        }

        public bool CurrentCustomFontItalic
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                return GetFontStylePartState(nameof(FontStyle.Italic), FontStyle.Italic);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                SetFontStylePartState(value, nameof(FontStyle.Italic), FontStyle.Italic);
                OnPropertyChanged(nameof(CurrentCustomFontItalic));
                Presenter.Update();
            }
        }

        public bool CurrentCustomFontUnderline
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                return GetFontStylePartState(nameof(FontStyle.Underline), FontStyle.Underline);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                SetFontStylePartState(value, nameof(FontStyle.Underline), FontStyle.Underline);
                OnPropertyChanged(nameof(CurrentCustomFontUnderline));
                Presenter.Update();
            }
        }

        public bool CurrentCustomFontStrikeout
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                return GetFontStylePartState(nameof(FontStyle.Strikeout), FontStyle.Strikeout);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                SetFontStylePartState(value, nameof(FontStyle.Strikeout), FontStyle.Strikeout);
                OnPropertyChanged(nameof(CurrentCustomFontStrikeout));
                Presenter.Update();
            }
        }

        /// <summary>
        /// Stores font style changes in one Param targeting "Style.Font.Style". Its value is a
        /// comma-separated list of FontStyle names, and each part is added or removed as ",Name".
        /// Override strings created here always begin with the base style's names, so every later
        /// name sits behind a comma and the ",Name" replacement can find it.
        /// </summary>
        private void SetFontStylePartState(bool value, string name, FontStyle part)
        {
            var content = GetBaseContent<TextBasedContent>(
                Manager?.GetCell(CurrentCell));
            if (content != null)
            {
                var styleParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.Font.Style");
                // This branch runs when the requested state already matches the base style for
                // this part. In that case an override is only needed if it says otherwise.
                if (value == ((TextContentStyle)content.GetStyle()).Font.Style.HasFlag(part))
                {
                    if (styleParam != null)
                    {
                        var paramValue = styleParam.Value as string;
                        // A substring test decides whether the override mentions this part.
                        if (paramValue?.Contains(name) == true)
                        {
                            // The part is removed from the override. For example, "Regular,Bold"
                            // without Bold becomes "Regular".
                            paramValue = paramValue?.Replace("," + name, "").Trim();
                            var style = ((TextContentStyle)content.GetStyle()).Font.Style;
                            // Enum.TryParse accepts a comma-separated list and combines the named
                            // values. If the remaining text parses to exactly the base style, or
                            // is empty or "Regular", the override adds nothing and is removed.
                            if (Enum.TryParse(paramValue, out FontStyle resultEnum) && resultEnum == style || (string.IsNullOrEmpty(paramValue) || paramValue == "Regular"))
                            {
                                content.RemoveParam(styleParam);
                                ContentParams = ContentParams;
                            }
                            else
                            {
                                styleParam.Value = paramValue;
                            }
                        }
                        else
                        {
                            // The override does not mention the part the base style has, so the
                            // part is appended to make the override agree with the requested
                            // state.
                            styleParam.Value = styleParam.Value + "," + name;
                        }
                    }
                }
                else
                {
                    // This branch runs when the requested state differs from the base style. An
                    // existing override simply gains or loses the part.
                    if (styleParam != null)
                    {
                        if (value)
                        {
                            styleParam.Value = styleParam.Value + "," + name;
                        }
                        else
                        {
                            var paramValue = styleParam.Value as string;
                            paramValue = paramValue?.Replace("," + name, "").Trim();
                            styleParam.Value = paramValue;
                        }
                    }
                    else
                    {
                        styleParam = new Param(EditorModel.State.Manager, content)
                        {
                            Name = "Шрифт.Стиль",
                            Target = "Style.Font.Style",
                        };
                        // A new override is seeded from the base style: "Regular" when the style
                        // is Regular, otherwise "Regular," followed by the flags with spaces
                        // removed. A base of Bold | Italic gives "Regular,Bold,Italic".
                        styleParam.Value = ((TextContentStyle)content.GetStyle()).Font.Style == FontStyle.Regular ?
                            ((TextContentStyle)content.GetStyle()).Font.Style.ToString() :
                            string.Format("{0},{1}", nameof(FontStyle.Regular), ((TextContentStyle)content.GetStyle()).Font.Style.ToString().Replace(" ", ""));
                        // The requested change is applied to the seed. For example, a base of Bold
                        // | Italic with Italic turned off ends as "Regular,Bold"; a Regular base
                        // with Underline turned on ends as "Regular,Underline".
                        if (value)
                        {
                            styleParam.Value = styleParam.Value + "," + name;
                        }
                        else
                        {
                            var paramValue = styleParam.Value as string;
                            paramValue = paramValue?.Replace("," + name, "").Trim();
                            styleParam.Value = paramValue;
                        }

                        content.AddParam(styleParam);
                        ContentParams = ContentParams;
                    }
                }
            }
        }

        /// <summary>
        /// Reads one font style part for the current cell. When an override exists it is tested by
        /// substring against the part name; otherwise the base style's flag decides. Non-text
        /// content reads as false.
        /// </summary>
        private bool GetFontStylePartState(string name, FontStyle part)
        {
            var content = GetBaseContent<TextBasedContent>(
                Manager?.GetCell(CurrentCell));
            if (content != null)
            {
                var styleParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.Font.Style");
                if (styleParam != null)
                    return (styleParam.Value as string)?.Contains(name) == true;
                return ((TextContentStyle)content.GetStyle()).Font.Style.HasFlag(part);
            }
            return false;
        }

        #endregion

        #region Font alignment

        public bool CurrentAlignTop
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                return HaveVerticalAlignment(VerticalAlignment.Top);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                // Top, middle and bottom share one override value, so setting one can change the
                // other two, and all three are announced.
                SetVerticalAlignment(VerticalAlignment.Top, value);
                OnPropertyChanged(nameof(CurrentAlignTop));
                OnPropertyChanged(nameof(CurrentAlignMiddle));
                OnPropertyChanged(nameof(CurrentAlignBottom));
                Presenter.Update();
            }
        }

        public bool CurrentAlignMiddle
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                return HaveVerticalAlignment(VerticalAlignment.Middle);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                SetVerticalAlignment(VerticalAlignment.Middle, value);
                OnPropertyChanged(nameof(CurrentAlignMiddle));
                OnPropertyChanged(nameof(CurrentAlignTop));
                OnPropertyChanged(nameof(CurrentAlignBottom));
                Presenter.Update();
            }
        }

        public bool CurrentAlignBottom
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                return HaveVerticalAlignment(VerticalAlignment.Bottom);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                SetVerticalAlignment(VerticalAlignment.Bottom, value);
                OnPropertyChanged(nameof(CurrentAlignBottom));
                OnPropertyChanged(nameof(CurrentAlignTop));
                OnPropertyChanged(nameof(CurrentAlignMiddle));
                Presenter.Update();
            }
        }

        public bool CurrentAlignLeft
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                return HaveHorizontalAlignment(HorizontalAlignment.Left);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                // Left, center and right share one override value, so all three are announced
                // after any one of them is set.
                SetHorizontalAlignment(HorizontalAlignment.Left, value);
                OnPropertyChanged(nameof(CurrentAlignLeft));
                OnPropertyChanged(nameof(CurrentAlignCenter));
                OnPropertyChanged(nameof(CurrentAlignRight));
                Presenter.Update();
            }
        }

        public bool CurrentAlignCenter
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                return HaveHorizontalAlignment(HorizontalAlignment.Center);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                SetHorizontalAlignment(HorizontalAlignment.Center, value);
                OnPropertyChanged(nameof(CurrentAlignCenter));
                OnPropertyChanged(nameof(CurrentAlignLeft));
                OnPropertyChanged(nameof(CurrentAlignRight));
                Presenter.Update();
            }
        }

        public bool CurrentAlignRight
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return false;
                }

                return HaveHorizontalAlignment(HorizontalAlignment.Right);
            }
            set
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return;
                }

                SetHorizontalAlignment(HorizontalAlignment.Right, value);
                OnPropertyChanged(nameof(CurrentAlignRight));
                OnPropertyChanged(nameof(CurrentAlignLeft));
                OnPropertyChanged(nameof(CurrentAlignCenter));
                Presenter.Update();
            }
        }

        /// <summary>
        /// The override Param targeting "Style.VAlignment" is parsed as an enum name. When it is
        /// missing or does not parse, the base style's alignment is compared instead.
        /// </summary>
        private bool HaveVerticalAlignment(VerticalAlignment alignment)
        {
            var content = GetBaseContent<TextBasedContent>(
                Manager?.GetCell(CurrentCell));
            if (content != null)
            {
                var styleParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.VAlignment");
                if (Enum.TryParse(styleParam?.Value as string, out VerticalAlignment valignment))
                    return valignment == alignment;
                return ((TextContentStyle)content.GetStyle()).VAlignment == alignment;
            }
            return false;
        }

        private void SetVerticalAlignment(VerticalAlignment alignment, bool value)
        {
            var content = GetBaseContent<TextBasedContent>(
                Manager?.GetCell(CurrentCell));
            if (content != null)
            {
                var styleParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.VAlignment");
                // This parses as (base equals alignment) == value. For example, with a Top base,
                // setting Top on evaluates true and removes any override, and unsetting Middle
                // also removes it, which leaves Top. Setting Middle on evaluates false and falls
                // to the else branch, which stores "Middle".
                if (((TextContentStyle)content.GetStyle()).VAlignment == alignment == value)
                {
                    if (styleParam != null)
                    {
                        content.RemoveParam(styleParam);
                        ContentParams = ContentParams;
                    }
                }
                else
                {
                    if (styleParam != null)
                    {
                        // An existing override is overwritten with the enum name, which
                        // HaveVerticalAlignment parses back.
                        styleParam.Value = alignment.ToString();
                    }
                    else
                    {
                        styleParam = new Param(EditorModel.State.Manager, content)
                        {
                            Name = "Верт.Выравнивание",
                            Target = "Style.VAlignment",
                            Value = alignment.ToString()
                        };
                        content.AddParam(styleParam);
                        ContentParams = ContentParams;
                    }
                }
            }
        }

        /// <summary>
        /// Same reading rule as HaveVerticalAlignment, using the "Style.HAlignment" override and
        /// the style's HAlignment.
        /// </summary>
        private bool HaveHorizontalAlignment(HorizontalAlignment alignment)
        {
            var content = GetBaseContent<TextBasedContent>(
                Manager?.GetCell(CurrentCell));
            if (content != null)
            {
                var styleParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.HAlignment");
                if (Enum.TryParse(styleParam?.Value as string, out HorizontalAlignment halignment))
                    return halignment == alignment;
                return ((TextContentStyle)content.GetStyle()).HAlignment == alignment;
            }
            return false;
        }

        private void SetHorizontalAlignment(HorizontalAlignment alignment, bool value)
        {
            var content = GetBaseContent<TextBasedContent>(
                Manager?.GetCell(CurrentCell));
            if (content != null)
            {
                var styleParam = content.GetParams().FirstOrDefault(p => p.Target == "Style.HAlignment");
                // Same comparison as the vertical case: (base equals alignment) == value. A true
                // result removes the override; otherwise the alignment name is stored.
                if (((TextContentStyle)content.GetStyle()).HAlignment == alignment == value)
                {
                    if (styleParam != null)
                    {
                        content.RemoveParam(styleParam);
                        ContentParams = ContentParams;
                    }
                }
                else
                {
                    if (styleParam != null)
                    {
                        styleParam.Value = alignment.ToString();
                    }
                    else
                    {
                        styleParam = new Param(EditorModel.State.Manager, content)
                        {
                            Name = "Гор.Выравнивание",
                            Target = "Style.HAlignment",
                            Value = alignment.ToString()
                        };
                        content.AddParam(styleParam);
                        ContentParams = ContentParams;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// After a content style is switched, the base values behind every font and alignment
        /// override change, so each of these properties is announced again.
        /// </summary>
        private void UpdateFontAndAlignStates()
        {
            OnPropertyChanged(nameof(CurrentCustomFontSize));
            OnPropertyChanged(nameof(CurrentCustomFontFamily));
            OnPropertyChanged(nameof(CurrentCustomFontBold));
            OnPropertyChanged(nameof(CurrentCustomFontItalic));
            OnPropertyChanged(nameof(CurrentCustomFontUnderline));
            OnPropertyChanged(nameof(CurrentCustomFontStrikeout));
            OnPropertyChanged(nameof(CurrentAlignTop));
            OnPropertyChanged(nameof(CurrentAlignMiddle));
            OnPropertyChanged(nameof(CurrentAlignBottom));
            OnPropertyChanged(nameof(CurrentAlignLeft));
            OnPropertyChanged(nameof(CurrentAlignCenter));
            OnPropertyChanged(nameof(CurrentAlignRight));
        }

        /// <summary>
        /// Содержит ли текущий контент текст
        /// </summary>
        public bool HasStyledContent
        {
            // True for text, decimal and date-time content. Bar code, image and action content
            // have no editable text style here.
            get => !(_presenter == null) && (IsTextContent || IsDecimalContent || IsDateTimeContent);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                OnPropertyChanged(nameof(HasStyledContent));
            }
        }

        /// <summary>
        /// Содержит ли текущая ячейка контент
        /// </summary>
        public bool HasContent
        {
            // True when a cell object exists at the current location and has content. An empty or
            // missing cell reads as false.
            get => !(_presenter == null) && (Manager?.GetCell(CurrentCell)?.Content != null);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                OnPropertyChanged(nameof(HasContent));
            }
        }

        /// <summary>
        /// Список контента текущей ячейки
        /// </summary>
        public ObservableCollection<BaseContent> CurrentContents
        {
            get
            {
                if (_presenter == null || (Manager?.GetCell(CurrentCell)?.Content == null))
                {
                    return null;
                }

                // A CollectionContent is expanded into its child contents. Any other content is
                // wrapped as a one-item list. Every read builds a new collection.
                var collectionContent = Manager?.GetCell(CurrentCell)?.Content as CollectionContent;
                if (collectionContent != null)
                {
                    return new ObservableCollection<BaseContent>(collectionContent.GetContents());
                }

                return new ObservableCollection<BaseContent>(new[] { Manager?.GetCell(CurrentCell)?.Content });
            }
            set
            {
                if (_presenter == null)
                {
                    return;
                }
                OnPropertyChanged(nameof(CurrentContents));
            }
        }

        /// <summary>
        /// Текущий элемент контента для отображения его параметров
        /// </summary>
        public BaseContent CurrentContent
        {
            get => _currentContent;
            set
            {
                SetProperty(ref _currentContent, value);

                // ContentParams is computed from CurrentContent, so it is announced whenever the
                // content changes.
                OnPropertyChanged(nameof(ContentParams));

                // Clearing CurrentParam keeps a parameter from a previous content from staying
                // selected.
                CurrentParam = null;
            }
        }

        /// <summary>
        /// Список параметров текущего элемента контента
        /// </summary>
        public ObservableCollection<Param> ContentParams
        {
            get
            {
                if (_presenter == null)
                {
                    return null;
                }

                // A new ObservableCollection is built on every read from the current content's
                // params. It is null when no content is selected.
                var parameters = CurrentContent?.GetParams();

                return parameters != null ? new ObservableCollection<Param>(parameters) : null;
            }
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                OnPropertyChanged(nameof(ContentParams));
            }
        }

        /// <summary>
        /// Текущий параметр выбранного контента
        /// </summary>
        public Param CurrentParam
        {
            get => _currentParam;
            // SetProperty stores the parameter and raises the CurrentParam notification.
            set => SetProperty(ref _currentParam, value);
        }

        /// <summary>
        /// Содержит ли текущая ячейка «числовой» или «текстовый» контент
        /// </summary>
        public bool IsTextableContent
        {
            get => !(_presenter == null) && (IsTextContent || IsDateTimeContent || IsDecimalContent);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                OnPropertyChanged(nameof(IsTextableContent));
            }
        }

        /// <summary>
        /// Содержит ли текущая ячейка «текстовый» контент
        /// </summary>
        public bool IsTextContent
        {
            get => !(_presenter == null) && (GetContent<TextContent>() != null);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                // Unlike the other notify-only setters, this one raises the notification only when
                // the current cell actually holds this content type. The same holds for the type
                // setters below.
                if (GetContent<TextContent>() != null)
                {
                    OnPropertyChanged(nameof(IsTextContent));
                }
            }
        }

        /// <summary>
        /// Содержит ли текущая ячейка «числовой» контент
        /// </summary>
        public bool IsDecimalContent
        {
            get => !(_presenter == null) && (GetContent<DecimalContent>() != null);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                if (GetContent<DecimalContent>() != null)
                {
                    OnPropertyChanged(nameof(IsDecimalContent));
                }
            }
        }

        /// <summary>
        /// Содержит ли текущая ячейка «дата и время» контент
        /// </summary>
        public bool IsDateTimeContent
        {
            get => !(_presenter == null) && (GetContent<DateTimeContent>() != null);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                if (GetContent<DateTimeContent>() != null)
                {
                    OnPropertyChanged(nameof(IsDateTimeContent));
                }
            }
        }

        /// <summary>
        /// Содержит ли текущая ячейка «штрих код» контент
        /// </summary>
        public bool IsBarCodeContent
        {
            get => !(_presenter == null) && (GetContent<BarCodeContent>() != null);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                if (GetContent<BarCodeContent>() != null)
                {
                    OnPropertyChanged(nameof(IsBarCodeContent));
                }
            }
        }

        /// <summary>
        /// Содержит ли текущая ячейка «изображение» контент
        /// </summary>
        public bool IsImageContent
        {
            get => !(_presenter == null) && (GetContent<ImageContent>() != null);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                if (GetContent<ImageContent>() != null)
                {
                    OnPropertyChanged(nameof(IsImageContent));
                }
            }
        }

        /// <summary>
        /// Содержит ли текущая ячейка «действие» контент
        /// </summary>
        public bool IsActionContent
        {
            get => !(_presenter == null) && (GetContent<ActionContent>() != null);
            set
            {
                if (_presenter == null)
                {
                    return;
                }

                if (GetContent<ActionContent>() != null)
                {
                    OnPropertyChanged(nameof(IsActionContent));
                }
            }
        }

        /// <summary>
        /// Список секций
        /// </summary>
        public ObservableCollection<TemplateSection> Sections
        {
            get
            {
                // The shared collection is cleared and refilled from the manager on every read. It
                // stays empty when there is no manager.
                _sections.Clear();

                if (Manager != null)
                {
                    _sections.AddRange(Manager.GetSections());
                }

                return _sections;
            }
            set => OnPropertyChanged(nameof(Sections));
        }

        /// <summary>
        /// Текущая секция
        /// </summary>
        public TemplateSection CurrentSection
        {
            get => _currentSection;
            set
            {
                // Choosing a section selects its rectangle, from LeftTop to RightBottom, in the
                // presenter. Null clears the selection. Either path requires Presenter to be set.
                SetProperty(ref _currentSection, value);

                if (value != null)
                {
                    // The two selection ends are set between BeginUpdate and EndUpdate on the
                    // presenter.
                    Presenter.BeginUpdate();
                    Presenter.StartSelection = value.LeftTop;
                    Presenter.EndSelection = value.RightBottom;
                    Presenter.EndUpdate();
                }
                else
                    Presenter.ClearSelection();
            }
        }

        /// <summary>
        /// Список стилей ячеек
        /// </summary>
        public ObservableCollection<CellStyle> CellStyles
        {
            get
            {
                _cellStyles.Clear();
                if (Manager != null)
                {
                    // Only styles whose runtime type is exactly CellStyle are listed, so
                    // subclasses are excluded. Cell.DefaultStyle is always placed first, at index
                    // 0.
                    var list = Manager.GetStyles().Where(s => s.GetType() == typeof(CellStyle)).Select(s => (CellStyle)s).ToList();
                    list.Insert(0, Cell.DefaultStyle);
                    _cellStyles.AddRange(list);
                }

                return _cellStyles;
            }
            set => OnPropertyChanged(nameof(CellStyles));
        }

        /// <summary>
        /// Текущий стиль ячейки
        /// </summary>
        public CellStyle CurrentCellStyle
        {
            get
            {
                // Without a focused cell, or without a cell object at that location, the default
                // cell style is reported.
                if (!CurrentCell.Equals(CellLocation.None))
                {
                    var cell = Manager?.GetCell(CurrentCell);
                    if (cell != null)
                        return cell.Style;
                }

                return Cell.DefaultStyle;
            }
            set
            {
                if (value == null || _presenter == null || Manager == null)
                {
                    return;
                }

                // With a range selection, every position in the rectangle gets the style. Missing
                // cells are created first, so a selection from (1,1) to (2,3) styles all six
                // positions even if some were empty.
                if (Presenter.HaveSelection())
                {
                    var startCell = Presenter.GetStartSelection();
                    var endCell = Presenter.GetEndSelection();
                    for (var rowIdx = startCell.Row; rowIdx <= endCell.Row; rowIdx++)
                    {
                        for (var colIdx = startCell.Column; colIdx <= endCell.Column; colIdx++)
                        {
                            if (Presenter.Manager.GetCell(rowIdx, colIdx) == null)
                                Presenter.Manager.CreateCell(rowIdx, colIdx);
                            Presenter.Manager.GetCell(rowIdx, colIdx).Style = value;
                        }
                    }
                    
                }
                else
                {
                    // Without a selection, only the current cell is styled, and it is created
                    // first if it does not exist yet.
                    if (Manager.GetCell(CurrentCell) == null)
                        Manager.CreateCell(CurrentCell);
                    Manager.GetCell(CurrentCell).Style = value;
                }

                Presenter.Update();
                OnPropertyChanged(nameof(CurrentCellStyle));
            }
        }

        /// <summary>
        /// Список стилей текста
        /// </summary>
        public ObservableCollection<TextContentStyle> TextStyles
        {
            get
            {
                _textStyles.Clear();
                if (Manager != null)
                {
                    // Same exact-type filtering as CellStyles, with TextBasedContent.DefaultStyle
                    // placed first.
                    var list = Manager.GetStyles().Where(s => s.GetType() == typeof(TextContentStyle)).Select(s => (TextContentStyle)s).ToList();
                    list.Insert(0, TextBasedContent.DefaultStyle);
                    _textStyles.AddRange(list);
                }

                return _textStyles;
            }
            set => OnPropertyChanged(nameof(TextStyles));
        }

        /// <summary>
        /// Список стилей «числовой» контента
        /// </summary>
        public ObservableCollection<DecimalContentStyle> DecimalStyles
        {
            get
            {
                _decimalStyles.Clear();
                if (Manager != null)
                {
                    // Exact DecimalContentStyle matches only, with DecimalContent.DefaultStyle
                    // first.
                    var list = Manager.GetStyles().Where(s => s.GetType() == typeof(DecimalContentStyle)).Select(s => (DecimalContentStyle)s).ToList();
                    list.Insert(0, DecimalContent.DefaultStyle);
                    _decimalStyles.AddRange(list);
                }

                return _decimalStyles;
            }
            set => OnPropertyChanged(nameof(DecimalStyles));
        }

        /// <summary>
        /// Список стилей «дата и время» контента
        /// </summary>
        public ObservableCollection<DateTimeContentStyle> DateTimeStyles
        {
            get
            {
                _dateTimeStyles.Clear();
                if (Manager != null)
                {
                    // Exact DateTimeContentStyle matches only, with DateTimeContent.DefaultStyle
                    // first.
                    var list = Manager.GetStyles().Where(s => s.GetType() == typeof(DateTimeContentStyle)).Select(s => (DateTimeContentStyle)s).ToList();
                    list.Insert(0, DateTimeContent.DefaultStyle);
                    _dateTimeStyles.AddRange(list);
                }

                return _dateTimeStyles;
            }
            set => OnPropertyChanged(nameof(DateTimeStyles));
        }

        /// <summary>
        /// Текущий стиль текстового контента
        /// </summary>
        public TextContentStyle CurrentTextStyle
        {
            // Null unless the current cell holds TextContent.
            get => GetContent<TextContent>()?.GetStyle() as TextContentStyle;
            set
            {
                if (value == null || _presenter == null || Manager == null)
                {
                    return;
                }

                if (Presenter.HaveSelection())
                {
                    var startCell = Presenter.GetStartSelection();
                    var endCell = Presenter.GetEndSelection();
                    for (var rowIdx = startCell.Row; rowIdx <= endCell.Row; rowIdx++)
                    {
                        for (var colIdx = startCell.Column; colIdx <= endCell.Column; colIdx++)
                        {
                            // Only cells whose content yields a TextContent are changed. Cells
                            // with other or no content are skipped, and no cells are created. The
                            // style is linked by its ID.
                            var content = GetContent<TextContent>(Presenter.Manager.GetCell(rowIdx, colIdx));
                            if (content != null)
                                content.StyleID = value.ID;
                        }
                    }
                }
                else
                {
                    var content = GetContent<TextContent>();
                    if (content != null)
                        content.StyleID = value.ID;
                }

                Presenter.Update();
                OnPropertyChanged(nameof(CurrentTextStyle));
                // The base style has changed, so the font and alignment properties, which compare
                // against it, are read again.
                UpdateFontAndAlignStates();
            }
        }

        /// <summary>
        /// Текущий стиль «числового» контента
        /// </summary>
        public DecimalContentStyle CurrentDecimalStyle
        {
            get => GetContent<DecimalContent>()?.GetStyle() as DecimalContentStyle;
            set
            {
                if (value == null || _presenter == null || Manager == null)
                {
                    return;
                }

                if (Presenter.HaveSelection())
                {
                    var startCell = Presenter.GetStartSelection();
                    var endCell = Presenter.GetEndSelection();
                    for (var rowIdx = startCell.Row; rowIdx <= endCell.Row; rowIdx++)
                    {
                        for (var colIdx = startCell.Column; colIdx <= endCell.Column; colIdx++)
                        {
                            // Same rule as the text style: only decimal content in the rectangle
                            // takes the new style ID.
                            var content = GetContent<DecimalContent>(Presenter.Manager.GetCell(rowIdx, colIdx));
                            if (content != null)
                                content.StyleID = value.ID;
                        }
                    }
                }
                else
                {
                    var content = GetContent<DecimalContent>();
                    if (content != null)
                        content.StyleID = value.ID;
                }

                Presenter.Update();
                OnPropertyChanged(nameof(CurrentDecimalStyle));
                UpdateFontAndAlignStates();
            }
        }

        /// <summary>
        /// Текущий стиль «дата и время» контента
        /// </summary>
        public DateTimeContentStyle CurrentDateTimeStyle
        {
            get => GetContent<DateTimeContent>()?.GetStyle() as DateTimeContentStyle;
            set
            {
                if (value == null || _presenter == null || Manager == null)
                {
                    return;
                }

                if (Presenter.HaveSelection())
                {
                    var startCell = Presenter.GetStartSelection();
                    var endCell = Presenter.GetEndSelection();
                    for (var rowIdx = startCell.Row; rowIdx <= endCell.Row; rowIdx++)
                    {
                        for (var colIdx = startCell.Column; colIdx <= endCell.Column; colIdx++)
                        {
                            // Only date-time content in the rectangle takes the new style ID.
                            // Other cells are left as they are.
                            var content = GetContent<DateTimeContent>(Presenter.Manager.GetCell(rowIdx, colIdx));
                            if (content != null)
                                content.StyleID = value.ID;
                        }
                    }
                }
                else
                {
                    var content = GetContent<DateTimeContent>();
                    if (content != null)
                        content.StyleID = value.ID;
                }

                Presenter.Update();
                OnPropertyChanged(nameof(CurrentDateTimeStyle));
                UpdateFontAndAlignStates();
            }
        }

        /// <summary>
        /// The leading empty entry stands for "no override". Choosing it makes
        /// CurrentCustomFontFamily remove its Param. The other entries are the installed system
        /// font families.
        /// </summary>
        public ObservableCollection<string> Fonts { get; } = new ObservableCollection<string>(
            new[] {""}.Concat(System.Windows.Media.Fonts.SystemFontFamilies.Select(fontFamily => fontFamily.ToString())));

        public void Clear()
        {
            // Disposes every snapshot and resets the index. Because States is static, this empties
            // the history for all instances.
            foreach (var stream in States)
            {
                stream.Dispose();
            }

            States.Clear();
            _current = -1;
        }

        private void RemoveState(int index)
        {
            // Each stream is disposed before it leaves the list, since the list owns it.
            States[index].Dispose();
            States.RemoveAt(index);
        }

        public void AddCurrentState()
        {
            // Snapshots after _current form the redo branch and are discarded once a new state is
            // recorded. With five states and _current at 2, indices 4 and 3 are removed.
            while (States.Count - 1 > _current)
            {
                RemoveState(States.Count - 1);
            }

            // Oldest snapshots are removed from the front until there is room. _current is not
            // shifted here because it is set to the new last index below.
            while (States.Count >= MaxStatesCount)
            {
                RemoveState(0);
            }

            // The entire template held by the presenter's manager is saved in binary form. A
            // presenter must be set.
            var template = new CellTemplate(_presenter.Manager);
            var stream = new MemoryStream();

            template.Save(stream, TemplateType.Binary);
            States.Add(stream);

            // The new snapshot becomes the current state, so Undo goes back to the one before it.
            _current = States.Count - 1;
        }

        /// <summary>
        /// Index 0 is the earliest reachable state, so at least two snapshots are needed before
        /// Undo does anything.
        /// </summary>
        public bool CanUndo() => _current > 0;

        public void Undo()
        {
            if (!CanUndo())
            {
                return;
            }

            _current--;

            LoadCurrentState();
        }

        /// <summary>
        /// True only when snapshots exist after the current one. Any new state removes them.
        /// </summary>
        public bool CanRedo() => _current >= 0 && _current < States.Count - 1;

        public void Redo()
        {
            if (!CanRedo())
            {
                return;
            }

            _current++;

            LoadCurrentState();
        }

        public void BeginUpdate()
        {
            // The flag is a plain bool, so calls are not counted. A second BeginUpdate resets
            // _hasChanges, and the first EndUpdate ends update mode for both.
            _updateMode = true;
            _hasChanges = false;
            _presenter.BeginUpdate();
        }

        public void EndUpdate()
        {
            // At most one snapshot is taken for the whole batch, and none if the manager raised no
            // change.
            if (_hasChanges)
                AddCurrentState();
            _updateMode = false;
            _presenter.EndUpdate();
        }

        private void LoadCurrentState()
        {
            var template = new CellTemplate();

            // Save leaves the stream positioned at its end, so it is rewound before Load reads it.
            States[_current].Position = 0;

            template.Load(States[_current]);
            // The old manager is detached here. Once the presenter holds the new manager, the
            // Presenter setter can only reach that one.
            _presenter.Manager.PropertyChanged -= ManagerOnPropertyChanged;
            _presenter.Manager = template.Manager;
            // Assigning the presenter again attaches the handlers to the new manager and starts
            // TotalUpdate. Loading itself records no snapshot, because the manager was not
            // subscribed while it loaded.
            Presenter = _presenter;
            _presenter.Update();
        }
    }
}

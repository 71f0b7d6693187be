// A stand-in of the report library's presenters written for this editor (a renderer, not rebuilt:
// a plain stand-in that lets the editor's code run): draws the grid of a template as plain boxes
// in a panel, keeps the current cell and the selection, and finds a text.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CellReport.Core;
using Border = System.Windows.Controls.Border;

namespace CellReport.Presenters.Wpf
{
    public class DisplayPresenter : INotifyPropertyChanged
    {
        private readonly Panel _container;
        private readonly Dictionary<CellLocation, Border> _boxes = new Dictionary<CellLocation, Border>();
        private CellLocation _currentCell;
        private CellLocation _startSelection;
        private CellLocation _endSelection;
        private int _updateLevel;

        public event PropertyChangedEventHandler PropertyChanged;

        public DisplayPresenter(CellManager manager, Panel container)
        {
            Manager = manager;
            _container = container;
            Update();
        }

        #region ========  Properties  ========

        public CellManager Manager { get; set; }

        public float Scale { get; set; } = 1;

        /// <summary>
        /// Текущая ячейка; её установка сводит выделение к ней
        /// </summary>
        public CellLocation CurrentCell
        {
            get => _currentCell;
            set
            {
                Set(ref _currentCell, value);
                Set(ref _startSelection, value, nameof(StartSelection));
                _endSelection = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EndSelection)));
                MarkSelection();
            }
        }

        public CellLocation StartSelection
        {
            get => _startSelection;
            set
            {
                if (Set(ref _startSelection, value))
                    MarkSelection();
            }
        }

        public CellLocation EndSelection
        {
            get => _endSelection;
            set
            {
                if (Set(ref _endSelection, value))
                    MarkSelection();
            }
        }

        #endregion

        #region ========  Selection  ========

        public bool HaveSelection() => StartSelection != EndSelection;

        public CellLocation GetStartSelection() =>
            new CellLocation(Math.Min(StartSelection.Row, EndSelection.Row), Math.Min(StartSelection.Column, EndSelection.Column));

        public CellLocation GetEndSelection() =>
            new CellLocation(Math.Max(StartSelection.Row, EndSelection.Row), Math.Max(StartSelection.Column, EndSelection.Column));

        public void ClearSelection()
        {
            StartSelection = CurrentCell;
            EndSelection = CurrentCell;
        }

        #endregion

        #region ========  Drawing  ========

        public void BeginUpdate()
        {
            _updateLevel++;
        }

        public void EndUpdate()
        {
            if (_updateLevel > 0 && --_updateLevel == 0)
                Update();
        }

        /// <summary>
        /// Кладёт в контейнер по рамке на каждую ячейку (объединённую - одной рамкой)
        /// </summary>
        public void Update()
        {
            if (_updateLevel > 0 || Manager == null)
                return;

            _container.Children.Clear();
            _boxes.Clear();
            if (Scale <= 0)
                return;
            var left = Offsets(Manager.ColumnsCount, Manager.GetColumnWidth);
            var top = Offsets(Manager.RowsCount, Manager.GetRowHeight);
            for (var row = 0; row < Manager.RowsCount; row++)
                for (var column = 0; column < Manager.ColumnsCount; column++)
                {
                    var cell = Manager.GetCell(row, column);
                    var location = cell?.Location ?? new CellLocation(row, column);
                    if (location != new CellLocation(row, column))
                        continue;
                    var right = Math.Min(column + (cell?.Span.ColSpan ?? 0) + 1, Manager.ColumnsCount);
                    var bottom = Math.Min(row + (cell?.Span.RowSpan ?? 0) + 1, Manager.RowsCount);
                    var box = new Border
                    {
                        Width = left[right] - left[column],
                        Height = top[bottom] - top[row],
                        BorderBrush = Brushes.LightGray,
                        BorderThickness = new Thickness(0, 0, 1, 1),
                        Child = new TextBlock
                        {
                            Text = ContentText.Get(cell?.Content) ?? "",
                            FontSize = 12 * Scale,
                            Margin = new Thickness(2, 0, 2, 0),
                            TextTrimming = TextTrimming.CharacterEllipsis
                        }
                    };
                    if (_container is Canvas)
                    {
                        Canvas.SetLeft(box, left[column]);
                        Canvas.SetTop(box, top[row]);
                    }
                    else
                    {
                        box.HorizontalAlignment = HorizontalAlignment.Left;
                        box.VerticalAlignment = VerticalAlignment.Top;
                        box.Margin = new Thickness(left[column], top[row], 0, 0);
                    }
                    box.MouseLeftButtonDown += (s, e) => Click(location);
                    box.MouseEnter += (s, e) =>
                    {
                        if (e.LeftButton == MouseButtonState.Pressed)
                            EndSelection = location;
                    };
                    _boxes[location] = box;
                    _container.Children.Add(box);
                }
            _container.Width = left[Manager.ColumnsCount];
            _container.Height = top[Manager.RowsCount];
            MarkSelection();
        }

        private double[] Offsets(int count, Func<int, float> size)
        {
            var offsets = new double[count + 1];
            for (var i = 0; i < count; i++)
                offsets[i + 1] = offsets[i] + size(i) * Scale;
            return offsets;
        }

        /// <summary>
        /// Закрашивает выделенные рамки, текущую обводит
        /// </summary>
        private void MarkSelection()
        {
            if (_updateLevel > 0)
                return;
            var start = GetStartSelection();
            var end = GetEndSelection();
            foreach (var pair in _boxes)
            {
                var selected = pair.Key.Row >= start.Row && pair.Key.Row <= end.Row
                    && pair.Key.Column >= start.Column && pair.Key.Column <= end.Column;
                var current = pair.Key == CurrentCell;
                pair.Value.Background = selected && HaveSelection() ? Brushes.LightSteelBlue : Brushes.White;
                pair.Value.BorderBrush = current ? Brushes.Black : Brushes.LightGray;
                pair.Value.BorderThickness = current ? new Thickness(2) : new Thickness(0, 0, 1, 1);
            }
        }

        private void Click(CellLocation location)
        {
            _container.Focus();
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                EndSelection = location;
            else
                CurrentCell = location;
        }

        #endregion

        #region ========  Find  ========

        /// <summary>
        /// Спрашивает текст и делает текущей следующую за текущей ячейку, которая его показывает
        /// </summary>
        public void ShowFindDialog()
        {
            var text = new TextBox { Width = 240, Margin = new Thickness(8) };
            var find = new Button { Content = "Найти", IsDefault = true, Width = 80, Margin = new Thickness(0, 8, 8, 8) };
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(text);
            panel.Children.Add(find);
            var window = new Window
            {
                Title = "Поиск",
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(_container)
            };
            find.Click += (s, e) => window.DialogResult = true;
            window.Loaded += (s, e) => text.Focus();
            if (window.ShowDialog() != true || string.IsNullOrEmpty(text.Text))
                return;

            var columns = Manager.ColumnsCount;
            var count = Manager.RowsCount * columns;
            var from = Math.Max(CurrentCell.Row * columns + CurrentCell.Column, -1);
            for (var i = 1; i <= count; i++)
            {
                var index = (from + i) % count;
                var cell = Manager.GetCell(index / columns, index % columns);
                if (cell != null && cell.Location == new CellLocation(index / columns, index % columns)
                    && (ContentText.Get(cell.Content)?.IndexOf(text.Text, StringComparison.CurrentCultureIgnoreCase) ?? -1) >= 0)
                {
                    CurrentCell = cell.Location;
                    if (_boxes.TryGetValue(cell.Location, out var box))
                    {
                        _container.UpdateLayout();
                        box.BringIntoView();
                    }
                    return;
                }
            }
            MessageBox.Show("Текст не найден");
        }

        #endregion

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}

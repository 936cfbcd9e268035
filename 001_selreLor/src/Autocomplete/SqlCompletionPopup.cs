/*
 * Shows SQL completion suggestions in a popup just below the caret of a WPF text view. It can also
 * show the definition of the selected entry, either in a second tab or in a small side popup to
 * the right. The class never loads definitions itself: it raises DefinitionRequested or
 * QuickDefinitionRequested, and the caller answers through the ShowDefinition… and
 * ShowQuickDefinition… methods, which ignore any answer whose item is no longer the selected one.
 * A change of selection restarts a 400 ms timer, so a quick definition is only asked for once the
 * selection has stayed put. Theme brushes are read once in the constructor, and every row and icon
 * built later by Show uses them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using selreLor.Diagnostics;

namespace selreLor.Autocomplete
{
    /// <summary>
    /// Owns two popups anchored to the text view: the main tabbed one (suggestions and definition)
    /// and a side popup for quick definitions. The caller drives it with Show, Close, MoveUp and
    /// MoveDown, and gets back SelectedItem plus three events that carry no data of their own.
    /// </summary>
    internal sealed class SqlCompletionPopup
    {
        private readonly IWpfTextView _textView;
        private readonly Popup _popup;
        /// <summary>
        /// Side popup placed just to the right of the main popup; it is only opened after the quick
        /// definition timer has fired and the caller has replied.
        /// </summary>
        private readonly Popup _quickDefinitionPopup;
        private readonly SqlDefinitionTextBox _quickDefinitionTextBox;


        private readonly TabControl _tabControl;
        private readonly TabItem _suggestionsTab;
        private readonly TabItem _definitionTab;

        private readonly ListBox _listBox;
        private readonly SqlDefinitionTextBox _definitionTextBox;
        private readonly Button _copyButton;
        /// <summary>
        /// One-shot timer that turns the "Copied!" label back into "Copy" 1.5 s after a successful
        /// copy.
        /// </summary>
        private readonly DispatcherTimer _copyFeedbackTimer;
        /// <summary>
        /// Debounce timer: each selection change stops and restarts it, so holding an arrow key
        /// through ten rows fires it once, 400 ms after the last move.
        /// </summary>
        private readonly DispatcherTimer _quickDefinitionTimer;

        /// <summary>
        /// All three events pass EventArgs.Empty, so handlers must read SelectedItem to learn which
        /// entry is meant.
        /// </summary>
        public event EventHandler CommitRequested;
        public event EventHandler DefinitionRequested;
        public event EventHandler QuickDefinitionRequested;

        public SqlCompletionPopup(IWpfTextView textView)
        {
            _textView = textView;

            _listBox = new ListBox
            {
                MinWidth = 420,
                MaxWidth = 600,
                MaxHeight = 250,
                BorderThickness = new Thickness(0)
            };

            // A double click asks for a commit, and a selection change drives both the quick
            // definition timer and, when the Definition tab is showing, a definition reload.
            _listBox.MouseDoubleClick += OnListBoxMouseDoubleClick;
            _listBox.SelectionChanged += OnListBoxSelectionChanged;

            _definitionTextBox = new SqlDefinitionTextBox
            {
                MinWidth = 400,
                MinHeight = 200,
                MaxWidth = 650,
                MaxHeight = 350,
                IsReadOnly = true,
                AcceptsReturn = true,
                AcceptsTab = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6)
            };

            _copyButton = new Button
            {
                Content = "Copy",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 2, 4, 2)
            };

            _copyButton.Click += OnCopyButtonClick;

            _copyFeedbackTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };

            _copyFeedbackTimer.Tick += OnCopyFeedbackTimerTick;
            
            _quickDefinitionTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };

            _quickDefinitionTimer.Tick += OnQuickDefinitionTimerTick;

            // The button is docked to the top, and the text box, being the last child, takes the
            // rest of the panel because a DockPanel fills with its last child by default.
            var definitionPanel = new DockPanel();
            DockPanel.SetDock(_copyButton, Dock.Top);
            definitionPanel.Children.Add(_copyButton);
            definitionPanel.Children.Add(_definitionTextBox);

            _suggestionsTab = new TabItem
            {
                Header = "Suggestions",
                Content = _listBox
            };

            _definitionTab = new TabItem
            {
                Header = "Definition",
                Content = definitionPanel
            };

            _tabControl = new TabControl
            {
                MinWidth = 300
            };

            _tabControl.Items.Add(_suggestionsTab);
            _tabControl.Items.Add(_definitionTab);
            // The Suggestions tab is selected before the handler is attached, so building the
            // popup never raises DefinitionRequested.
            _tabControl.SelectedItem = _suggestionsTab;
            _tabControl.SelectionChanged += OnTabSelectionChanged;

            // Relative placement against the view's visual element means the offsets set in
            // PositionPopup are measured from the view's top-left corner; with StaysOpen false,
            // WPF closes the popup when the user clicks outside it.
            _popup = new Popup
            {
                Child = _tabControl,
                Placement = PlacementMode.Relative,
                PlacementTarget = _textView.VisualElement,
                StaysOpen = false,
                AllowsTransparency = true
            };


            _quickDefinitionTextBox = new SqlDefinitionTextBox
            {
                Width = 450,
                MinHeight = 200,
                MaxHeight = 350,
                IsReadOnly = true,
                AcceptsReturn = true,
                AcceptsTab = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6)
            };

            _quickDefinitionPopup = new Popup
            {
                Child = _quickDefinitionTextBox,
                Placement = PlacementMode.Relative,
                PlacementTarget = _textView.VisualElement,
                StaysOpen = false,
                AllowsTransparency = true
            };
            
            // Must run after every control above exists, since it sets brushes on all of them and
            // builds item styles from the list's foreground.
            ApplyTheme();
        }
        

        /// <summary>
        /// Copies the Definition tab's text to the clipboard and shows feedback on the button
        /// itself; an empty definition does nothing.
        /// </summary>
        private void OnCopyButtonClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_definitionTextBox.Text))
                return;

            // Clipboard.SetText can throw when another process holds the clipboard; the failure is
            // logged and the button keeps its text, so nothing reaches the dispatcher.
            try
            {
                Clipboard.SetText(_definitionTextBox.Text);
            }
            catch (Exception ex)
            {
                GardeRia.Error(ex, "selreLor.Autocomplete.SqlCompletionPopup.OnCopyButtonClick");
                return;
            }

            _copyButton.Content = "Copied!";
            // Stop before Start restarts the full 1.5 s interval, so a second click inside the
            // window keeps "Copied!" showing longer instead of ending on the first tick.
            _copyFeedbackTimer.Stop();
            _copyFeedbackTimer.Start();
        }

        private void OnCopyFeedbackTimerTick(object sender, EventArgs e)
        {
            // Stopping here makes the timer fire only once for each copy.
            _copyFeedbackTimer.Stop();
            _copyButton.Content = "Copy";
        }


        public bool IsOpen => _popup.IsOpen;

        /// <summary>
        /// True only when the Definition tab, not Suggestions, is the tab currently selected.
        /// </summary>
        public bool IsDefinitionSelected => _tabControl.SelectedItem == _definitionTab;

        /// <summary>
        /// Fills the list and opens the main popup at the caret; a null or empty list closes
        /// everything instead.
        /// </summary>
        public void Show(IReadOnlyList<SqlCompletionItem> items)
        {
            if (items == null || items.Count == 0)
            {
                Close();
                return;
            }
            
            _quickDefinitionPopup.IsOpen = false;
            _quickDefinitionTextBox.Clear();
            // Clearing drops the selection, and the resulting SelectionChanged finds no
            // SelectedItem, so the quick definition timer stays stopped until a row is selected
            // again.
            _listBox.Items.Clear();

            foreach (var item in items)
            {
                _listBox.Items.Add(CreateItem(item));
            }

            // Choosing the first row raises SelectionChanged, which starts the quick definition
            // timer for it. The placeholder is built only after this because
            // GetDefinitionPlaceholder reads SelectedItem.
            _listBox.SelectedIndex = 0;
            _definitionTextBox.Text = GetDefinitionPlaceholder();
            _tabControl.SelectedItem = _suggestionsTab;

            // Offsets are set before IsOpen so the popup opens at the caret rather than where it
            // was last time.
            PositionPopup();

            _popup.IsOpen = true;
        }

        /// <summary>
        /// Resets both popups to their empty state. The Suggestions tab is selected again so the
        /// next Show starts there; that change raises OnTabSelectionChanged, which returns early
        /// because the Definition tab is no longer selected.
        /// </summary>
        public void Close()
        {
            // Stopping the timer first keeps a pending tick from asking for a quick definition
            // after closing, although the tick also checks IsOpen.
            _quickDefinitionTimer.Stop();
            _quickDefinitionPopup.IsOpen = false;
            _quickDefinitionTextBox.Clear();

            _popup.IsOpen = false;
            _listBox.Items.Clear();
            _definitionTextBox.Clear();
            _tabControl.SelectedItem = _suggestionsTab;
        }


        /// <summary>
        /// Builds one list row as a three-column grid: a fixed 30 px icon cell, a name cell that
        /// takes the spare width, and an auto-sized dim detail cell on the right. The item is
        /// stored in Tag, and that is the only way SelectedItem gets it back.
        /// </summary>
        private FrameworkElement CreateItem(SqlCompletionItem item)
        {
            var grid = new Grid
            {
                Margin = new Thickness(4, 2, 8, 2),
                Tag = item,
                MinWidth = 380
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border
            {
                Width = 30,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Child = CreateItemIcon(item)
            };

            var nameText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.DisplayText)
                    ? item.FullName
                    : item.DisplayText,
                VerticalAlignment = VerticalAlignment.Center
            };

            var detailText = new TextBlock
            {
                Text = item.DetailText ?? "",
                Margin = new Thickness(16, 0, 8, 0),
                Opacity = 0.65,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            Grid.SetColumn(icon, 0);
            Grid.SetColumn(nameText, 1);
            Grid.SetColumn(detailText, 2);

            grid.Children.Add(icon);
            grid.Children.Add(nameText);
            grid.Children.Add(detailText);

            return grid;
        }

        /// <summary>
        /// Picks one icon by testing kind flags in a fixed order, and the first match wins. For
        /// example, an item flagged both IsTable and IsView gets the table icon, and a column that
        /// is both a primary and a foreign key gets the primary key icon, which then adds an "F"
        /// mark itself. An item with no matching flag gets an empty 14×14 border so the name column
        /// still lines up.
        /// </summary>
        private FrameworkElement CreateItemIcon(SqlCompletionItem item)
        {
            if (item.IsTable)
                return CreateTableIcon();

            if (item.IsView)
                return CreateViewIcon();

            if (item.IsColumn)
            {
                if (item.IsPrimaryKey)
                    return CreatePrimaryKeyIcon(item);

                if (item.IsForeignKey)
                    return CreateForeignKeyIcon(item);
                
                return CreateColumnIcon(item);
            }

            if (item.IsSchema)
                return CreateSchemaIcon();

            if (item.IsProcedure)
                return CreateProcedureIcon();

            if (item.IsFunction)
                return CreateFunctionIcon();

            return new Border
            {
                Width = 14,
                Height = 14
            };
        }


        /// <summary>
        /// Draws a 14×14 outlined box with horizontal rules at y = 4 and y = 8 and a vertical rule
        /// at x = 5, giving a small grid of cells.
        /// </summary>
        private FrameworkElement CreateTableIcon()
        {
            var grid = new Grid
            {
                Width = 14,
                Height = 14
            };

            var outerBorder = new Border
            {
                BorderBrush = _listBox.Foreground,
                BorderThickness = new Thickness(1),
                Opacity = 0.8
            };

            grid.Children.Add(outerBorder);
            grid.Children.Add(CreateIconLine(0, 4, 14, 4));
            grid.Children.Add(CreateIconLine(0, 8, 14, 8));
            grid.Children.Add(CreateIconLine(5, 0, 5, 14));

            return grid;
        }

        /// <summary>
        /// Same outlined 14×14 box as the table icon, but with only the header rule at y = 4, so
        /// views and tables can be told apart.
        /// </summary>
        private FrameworkElement CreateViewIcon()
        {
            var grid = new Grid
            {
                Width = 14,
                Height = 14
            };

            grid.Children.Add(new Border
            {
                BorderBrush = _listBox.Foreground,
                BorderThickness = new Thickness(1),
                Opacity = 0.8
            });

            grid.Children.Add(CreateIconLine(0, 4, 14, 4));

            return grid;
        }

        /// <summary>
        /// Draws a narrow 7×12 box with three short rows at y = 4, 7 and 10 and a stub line
        /// reaching right at y = 7. An identity column adds a bold "i" with a left margin of 15,
        /// inside the 18 px wide cell.
        /// </summary>
        private FrameworkElement CreateColumnIcon(SqlCompletionItem item)
        {
            var grid = new Grid
            {
                Width = 18,
                Height = 14
            };

            var box = new Border
            {
                Width = 7,
                Height = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = _listBox.Foreground,
                BorderThickness = new Thickness(1),
                Opacity = 0.8
            };

            grid.Children.Add(box);
            grid.Children.Add(CreateIconLine(2, 4, 5, 4));
            grid.Children.Add(CreateIconLine(2, 7, 5, 7));
            grid.Children.Add(CreateIconLine(2, 10, 5, 10));
            grid.Children.Add(CreateIconLine(8, 7, 13, 7));

            if (item.IsIdentity)
            {
                var mark = new TextBlock
                {
                    Text = "i",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = _listBox.Foreground,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(15, 0, 0, 0)
                };

                grid.Children.Add(mark);
            }
            
            return grid;
        }

        /// <summary>
        /// Draws a key: a 6×6 ring at the top left, a diagonal shaft from (5,5) to (11,11) and a
        /// short tooth line. Extra marks go on the right edge: "i" vertically centered for
        /// identity, "F" at the bottom for a key that is also foreign, so both can show at once.
        /// </summary>
        private FrameworkElement CreatePrimaryKeyIcon(SqlCompletionItem item)
        {
            var grid = new Grid
            {
                Width = 18,
                Height = 14
            };

            var keyGrid = new Grid
            {
                Width = 12,
                Height = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            var ellipse = new Ellipse
            {
                Width = 6,
                Height = 6,
                Stroke = _listBox.Foreground,
                StrokeThickness = 1,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };

            keyGrid.Children.Add(ellipse);
            keyGrid.Children.Add(new Line
            {
                X1 = 5,
                Y1 = 5,
                X2 = 11,
                Y2 = 11,
                Stroke = _listBox.Foreground,
                StrokeThickness = 1
            });

            keyGrid.Children.Add(new Line
            {
                X1 = 8,
                Y1 = 8,
                X2 = 10,
                Y2 = 6,
                Stroke = _listBox.Foreground,
                StrokeThickness = 1
            });

            grid.Children.Add(keyGrid);

            if (item.IsIdentity)
            {
                var mark = new TextBlock
                {
                    Text = "i",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = _listBox.Foreground,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };

                grid.Children.Add(mark);
            }

            if (item.IsForeignKey)
            {
                var mark = new TextBlock
                {
                    Text = "F",
                    FontSize = 6,
                    FontWeight = FontWeights.Bold,
                    Foreground = _listBox.Foreground,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom
                };

                grid.Children.Add(mark);
            }

            return grid;
        }

        /// <summary>
        /// Draws two overlapping 7×4 rings, one at the top left and one at the bottom right, like
        /// chain links. It has no "F" mark, because a primary key that is also foreign never
        /// reaches this method.
        /// </summary>
        private FrameworkElement CreateForeignKeyIcon(SqlCompletionItem item)
        {
            var grid = new Grid
            {
                Width = 18,
                Height = 14
            };

            var outerGrid = new Grid
            {
                Width = 12,
                Height = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            var topRing = new Ellipse
            {
                Width = 7,
                Height = 4,
                Stroke = _listBox.Foreground,
                StrokeThickness = 1,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0)
            };

            var bottomRing = new Ellipse
            {
                Width = 7,
                Height = 4,
                Stroke = _listBox.Foreground,
                StrokeThickness = 1,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2)
            };

            outerGrid.Children.Add(topRing);
            outerGrid.Children.Add(bottomRing);

            grid.Children.Add(outerGrid);

            if (item.IsIdentity)
            {
                var mark = new TextBlock
                {
                    Text = "i",
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = _listBox.Foreground,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };

                grid.Children.Add(mark);
            }

            return grid;
        }

        /// <summary>
        /// A single path that outlines a folder with a tab on its top edge, inside a 14×14 cell.
        /// </summary>
        private FrameworkElement CreateSchemaIcon()
        {
            var grid = new Grid
            {
                Width = 14,
                Height = 14
            };

            var path = new Path
            {
                Stroke = _listBox.Foreground,
                StrokeThickness = 1,
                Opacity = 0.8,
                Data = Geometry.Parse("M 1,4 L 5,4 L 6,2 L 13,2 L 13,12 L 1,12 Z")
            };

            grid.Children.Add(path);

            return grid;
        }

        /// <summary>
        /// Concentric 12 px and 4 px circles with four short ticks at top, bottom, left and right,
        /// centered on (7,7) inside a 14×14 cell.
        /// </summary>
        private FrameworkElement CreateProcedureIcon()
        {
            var grid = new Grid
            {
                Width = 14,
                Height = 14
            };

            var outerCircle = new Ellipse
            {
                Width = 12,
                Height = 12,
                Stroke = _listBox.Foreground,
                StrokeThickness = 1,
                Opacity = 0.8,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var innerCircle = new Ellipse
            {
                Width = 4,
                Height = 4,
                Stroke = _listBox.Foreground,
                StrokeThickness = 1,
                Opacity = 0.8,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            grid.Children.Add(outerCircle);
            grid.Children.Add(innerCircle);
            grid.Children.Add(CreateIconLine(7, 0, 7, 3));
            grid.Children.Add(CreateIconLine(7, 11, 7, 14));
            grid.Children.Add(CreateIconLine(0, 7, 3, 7));
            grid.Children.Add(CreateIconLine(11, 7, 14, 7));

            return grid;
        }

        /// <summary>
        /// A text glyph rather than drawn shapes; its foreground is set explicitly, so unlike the
        /// row text it keeps the list colour when the row is selected.
        /// </summary>
        private FrameworkElement CreateFunctionIcon()
        {
            var text = new TextBlock
            {
                Text = "ƒ",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = _listBox.Foreground,
                Width = 14,
                Height = 16,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            return text;
        }

        /// <summary>
        /// Coordinates are in pixels from the top-left of the icon's grid, because a Line draws
        /// from its own origin. Every shape helper here sets its stroke from _listBox.Foreground
        /// when it is built, so icons keep that colour even on a highlighted row.
        /// </summary>
        private FrameworkElement CreateIconLine(double x1, double y1, double x2, double y2)
        {
            return new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = _listBox.Foreground,
                StrokeThickness = 1,
                Opacity = 0.8
            };
        }


        /// <summary>
        /// Moves the main popup to the bottom-left corner of the character at the caret. If the
        /// caret's line is not laid out in the view, the earlier offsets are kept.
        /// </summary>
        private void PositionPopup()
        {
            var caretPoint = _textView.Caret.Position.BufferPosition;
            var line = _textView.GetTextViewLineContainingBufferPosition(caretPoint);

            if (line == null)
                return;

            TextBounds bounds = line.GetCharacterBounds(caretPoint);

            // Character bounds are in view coordinates, so subtracting the viewport origin gives a
            // position relative to the visual element. For example, Left 340 with ViewportLeft 100
            // gives an offset of 240.
            _popup.HorizontalOffset = bounds.Left - _textView.ViewportLeft;
            _popup.VerticalOffset = bounds.Bottom - _textView.ViewportTop;
        }

        /// <summary>
        /// Places the side popup level with the main popup, one popup width plus a 4 px gap to its
        /// right. It does nothing while the main popup is closed.
        /// </summary>
        private void PositionQuickDefinitionPopup()
        {
            if (!_popup.IsOpen)
                return;

            var caretPoint = _textView.Caret.Position.BufferPosition;
            var line = _textView.GetTextViewLineContainingBufferPosition(caretPoint);

            if (line == null)
                return;

            TextBounds bounds = line.GetCharacterBounds(caretPoint);

            // ActualWidth stays 0 until a layout pass has run, so the width falls back first to
            // the list, then to 420, the list's MinWidth.
            double popupWidth = _tabControl.ActualWidth;

            if (popupWidth <= 0)
                popupWidth = _listBox.ActualWidth;

            if (popupWidth <= 0)
                popupWidth = 420;

            // With a caret offset of 240 and a tab control 430 px wide, the side popup starts at
            // 240 + 430 + 4 = 674.
            _quickDefinitionPopup.HorizontalOffset = bounds.Left - _textView.ViewportLeft + popupWidth + 4;
            _quickDefinitionPopup.VerticalOffset = bounds.Bottom - _textView.ViewportTop;
        }

        public SqlCompletionItem SelectedItem
        {
            get
            {
                // Null when nothing is selected or when the selected row's Tag is not a
                // SqlCompletionItem.
                return (_listBox.SelectedItem as FrameworkElement)?.Tag as SqlCompletionItem;
            }
        }


        /// <summary>
        /// Moves the selection one row up and stops at the first row without wrapping. It scrolls
        /// even when the index did not change, so the selected row is always brought back into
        /// view.
        /// </summary>
        public void MoveUp()
        {
            if (!IsOpen || _listBox.Items.Count == 0)
                return;

            int index = _listBox.SelectedIndex;

            if (index > 0)
                _listBox.SelectedIndex = index - 1;

            _listBox.ScrollIntoView(_listBox.SelectedItem);
        }

        /// <summary>
        /// Mirror of MoveUp: stops at the last row, Count − 1, with no wrap to the top.
        /// </summary>
        public void MoveDown()
        {
            if (!IsOpen || _listBox.Items.Count == 0)
                return;

            int index = _listBox.SelectedIndex;

            if (index < _listBox.Items.Count - 1)
                _listBox.SelectedIndex = index + 1;

            _listBox.ScrollIntoView(_listBox.SelectedItem);
        }

        private void OnListBoxMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SelectedItem == null)
                return;

            CommitRequested?.Invoke(this, EventArgs.Empty);
            // Marking the event handled keeps the double click from going on to the controls under
            // the popup after a commit.
            e.Handled = true;
        }

        /// <summary>
        /// Runs once for each debounce period. It checks again that the popup is open and a row is
        /// selected, because either may have changed during the 400 ms.
        /// </summary>
        private void OnQuickDefinitionTimerTick(object sender, EventArgs e)
        {
            _quickDefinitionTimer.Stop();

            if (!IsOpen)
                return;

            var item = SelectedItem;

            if (item == null)
                return;

            // Only tables, views, procedures and functions get quick definitions; columns, schemas
            // and untyped items are skipped here.
            if (!item.IsTable &&
                !item.IsView &&
                !item.IsProcedure &&
                !item.IsFunction)
                return;

            QuickDefinitionRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Text shown in the Definition tab before any definition has arrived. A schema named "dbo"
        /// gives "Schema: dbo"; other kinds besides columns get FullName, a blank line and a
        /// loading note.
        /// </summary>
        private string GetDefinitionPlaceholder()
        {
            var item = SelectedItem;

            if (item == null)
                return string.Empty;

            if (item.IsSchema)
                return $"Schema: {item.SchemaName}";

            if (item.IsColumn)
                return $"Column: {item.ColumnName}";

            return item.FullName + Environment.NewLine + Environment.NewLine + "Definition will be loaded here.";
        }


        /// <summary>
        /// Asks for the selected item's definition each time the user switches to the Definition
        /// tab, as long as a row is selected.
        /// </summary>
        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsDefinitionSelected)
                return;

            if (SelectedItem == null)
                return;

            DefinitionRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Every selection change restarts the debounce timer, or leaves it stopped when nothing is
        /// selected. If the Definition tab is in front, the new item's definition is requested at
        /// once, without waiting.
        /// </summary>
        private void OnListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _quickDefinitionTimer.Stop();

            if (SelectedItem != null)
                _quickDefinitionTimer.Start();

            if (!IsDefinitionSelected)
                return;

            if (SelectedItem == null)
                return;

            DefinitionRequested?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Called by the definition handler to show a loading note for the current selection while
        /// the definition is fetched.
        /// </summary>
        public void ShowDefinitionLoading()
        {
            var item = SelectedItem;

            if (item == null)
                return;

            _definitionTextBox.Text = item.FullName + Environment.NewLine + Environment.NewLine + "Loading...";
        }

        public void ShowDefinition(SqlCompletionItem item, string definition)
        {
            if (item == null)
                return;

            // Reference equality drops late replies: if the user moved from A to B while A's
            // definition was loading, A's text is thrown away instead of being shown under B.
            if (!ReferenceEquals(SelectedItem, item))
                return;

            _definitionTextBox.Text = definition;
        }



        /// <summary>
        /// Opens the side popup with a loading note, but only if the item is still the one
        /// selected.
        /// </summary>
        public void ShowQuickDefinitionLoading(SqlCompletionItem item)
        {
            if (item == null)
                return;

            if (!ReferenceEquals(SelectedItem, item))
                return;

            _quickDefinitionTextBox.Text =
                item.FullName +
                Environment.NewLine +
                Environment.NewLine +
                "Loading...";

            PositionQuickDefinitionPopup();
            _quickDefinitionPopup.IsOpen = true;
        }

        public void ShowQuickDefinition(SqlCompletionItem item, string definition)
        {
            if (item == null)
                return;

            if (!ReferenceEquals(SelectedItem, item))
                return;

            // A blank definition closes the side popup rather than showing an empty box.
            if (string.IsNullOrWhiteSpace(definition))
            {
                _quickDefinitionPopup.IsOpen = false;
                return;
            }

            _quickDefinitionTextBox.Text = definition;
            PositionQuickDefinitionPopup();
            _quickDefinitionPopup.IsOpen = true;
        }
        
        
        /// <summary>
        /// Reads the current theme colours once and paints every control with them, then builds the
        /// item styles that depend on those brushes.
        /// </summary>
        private void ApplyTheme()
        {
            var background = GetThemeBrush(EnvironmentColors.ToolWindowBackgroundColorKey);
            var foreground = GetThemeBrush(EnvironmentColors.ToolWindowTextColorKey);
            var border = GetThemeBrush(EnvironmentColors.ToolWindowBorderColorKey);

            var selectedBackground = GetThemeBrush(EnvironmentColors.SystemHighlightColorKey);
            var selectedForeground = GetThemeBrush(EnvironmentColors.SystemHighlightTextColorKey);

            _tabControl.Background = background;
            _tabControl.Foreground = foreground;
            _tabControl.BorderBrush = border;

            _listBox.Background = background;
            _listBox.Foreground = foreground;
            _listBox.BorderBrush = border;

            _definitionTextBox.Background = background;
            _definitionTextBox.Foreground = foreground;
            _definitionTextBox.BorderBrush = border;

            _quickDefinitionTextBox.Background = background;
            _quickDefinitionTextBox.Foreground = foreground;
            _quickDefinitionTextBox.BorderBrush = border;

            _copyButton.Background = background;
            _copyButton.Foreground = foreground;
            _copyButton.BorderBrush = border;

            ApplyListBoxItemStyle(selectedBackground, selectedForeground);
            ApplyTabItemStyle(background, foreground, border, selectedBackground, selectedForeground);

        }

        /// <summary>
        /// The theme API returns a System.Drawing.Color, so it is copied channel by channel into a
        /// WPF Color, alpha included, for a new brush.
        /// </summary>
        private static Brush GetThemeBrush(Microsoft.VisualStudio.Shell.ThemeResourceKey key)
        {
            var color = VSColorTheme.GetThemedColor(key);
            return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        /// <summary>
        /// Rows are transparent until selected and then take the highlight colours. Name and detail
        /// text take the row's foreground because they set none of their own, while icons keep the
        /// list foreground they were built with.
        /// </summary>
        private void ApplyListBoxItemStyle(Brush selectedBackground, Brush selectedForeground)
        {
            var style = new Style(typeof(ListBoxItem));

            style.Setters.Add(new Setter(Control.ForegroundProperty, _listBox.Foreground));
            style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));

            var trigger = new Trigger
            {
                Property = ListBoxItem.IsSelectedProperty,
                Value = true
            };

            trigger.Setters.Add(new Setter(Control.BackgroundProperty, selectedBackground));
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, selectedForeground));

            style.Triggers.Add(trigger);

            _listBox.ItemContainerStyle = style;
        }


        /// <summary>
        /// Replaces the default tab header look with a padded Border whose background, border brush
        /// and thickness are bound to the TabItem's own properties, so the style setters and
        /// trigger below reach what is drawn.
        /// </summary>
        private void ApplyTabItemStyle(
            Brush background,
            Brush foreground,
            Brush border,
            Brush selectedBackground,
            Brush selectedForeground)
        {
            var style = new Style(typeof(TabItem));

            style.Setters.Add(new Setter(Control.BackgroundProperty, background));
            style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, border));

            var selectedTrigger = new Trigger
            {
                Property = TabItem.IsSelectedProperty,
                Value = true
            };

            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, background));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            selectedTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, selectedBackground));
            // Style triggers take priority over style setters, so a selected tab gets a 2 px
            // bottom border in the highlight colour in place of the 1 px one set below, which
            // shows as an underline.
            selectedTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 2)));

            var template = new ControlTemplate(typeof(TabItem));

            var templateBorder = new FrameworkElementFactory(typeof(Border));
            templateBorder.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                });

            templateBorder.SetBinding(Border.BorderBrushProperty,
                new System.Windows.Data.Binding("BorderBrush")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                });

            templateBorder.SetBinding(Border.BorderThicknessProperty,
                new System.Windows.Data.Binding("BorderThickness")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                });

            templateBorder.SetValue(Border.PaddingProperty, new Thickness(8, 3, 8, 3));

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The presenter shows the tab's Header ("Suggestions" or "Definition"), centered in
            // the padded border.
            contentPresenter.SetBinding(ContentPresenter.ContentProperty,
                new System.Windows.Data.Binding("Header")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                });

            templateBorder.AppendChild(contentPresenter);
            template.VisualTree = templateBorder;

            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            style.Triggers.Add(selectedTrigger);

            _tabControl.ItemContainerStyle = style;
        }


    }
}

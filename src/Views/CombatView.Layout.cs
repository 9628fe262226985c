/*
 * Builds the combat meter's whole control tree in code. BuildLayout stacks a header, a view
 * switcher and five content panels in one scrolling column. Each content panel's visibility is
 * bound to an `IsLiveView` or `IsFightsView` flag, so switching views only hides and shows panels
 * that already exist. Every value reaches the controls through Bindings given as property-name
 * strings, which resolve against whatever DataContext the view receives. The saved-fights ListBox
 * is the only control registered in the name scope, and its selection changes go to
 * OnSavedSelectionChanged. Brushes are looked up on this control first and then on the
 * application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using VeldeRo.App.ViewModels;

namespace VeldeRo.App.Views
{
    public partial class CombatView : UserControl
    {
        /// <summary>
        /// The name scope is created before any panel is built so that BuildSavedFightsPanel can
        /// register "SavedList" in it. It is attached to this control and completed only after
        /// every panel has been added, because a completed scope takes no further registrations.
        /// </summary>
        private void BuildLayout()
        {
            var nameScope = new NameScope();

            // These styles go into this control's own Styles, so they restyle only the ListBox and
            // ListBoxItem instances inside this view, not lists elsewhere in the app.
            AddListStyles();

            var root = new StackPanel { Margin = new Thickness(22, 20, 22, 26), Spacing = 16 };
            // Content is replaced with a ScrollViewer around the column, so the whole page scrolls
            // vertically once the visible panels are taller than the view.
            Content = new ScrollViewer { Content = root };

            // The order of these Add calls is the top-to-bottom order on screen. The header and
            // switcher stay visible at all times. The other panels are all created up front and
            // shown or hidden by their bound view flag.
            root.Children.Add(BuildHeaderPanel());
            root.Children.Add(BuildViewSwitcher());
            root.Children.Add(BuildSummaryPanel());
            root.Children.Add(BuildMeterPanel());
            root.Children.Add(BuildRecentFightsPanel());
            root.Children.Add(BuildSavedFightsPanel(nameScope));
            root.Children.Add(BuildDiffPanel());

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Strips the ListBox frame and the item padding, margin and minimum height so that each
        /// row template sets its own spacing. It then replaces the hover and selection shading with
        /// the Surf, Surf2 and Text resources. A key that FindStaticResource cannot find gives a
        /// setter with a null value.
        /// </summary>
        private void AddListStyles()
        {
            Styles.Add(new Style(x => x.OfType<ListBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                }
            });

            Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                }
            });

            // The selector reaches into the ListBoxItem template and targets the content presenter
            // named PART_ContentPresenter, not the item itself. The presenter is what draws the
            // row's background.
            Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("Surf")),
                }
            });

            Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("Surf2")),
                    new Setter(ContentPresenter.ForegroundProperty, FindStaticResource("Text")),
                }
            });

            // This combined selected-and-hovered rule keeps a selected row at Surf2 while the
            // pointer is over it, so the Surf hover shade never replaces the selection shade.
            Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("Surf2")),
                }
            });
        }

        /// <summary>
        /// The info chip docks itself to the right, so it is added before the title and takes the
        /// right edge. The title then fills the remaining width. CreatePanel gets null here, so
        /// this panel is never hidden.
        /// </summary>
        private Control BuildHeaderPanel()
        {
            var header = new DockPanel();
            header.Children.Add(CreateInfoChip("Live damage / healing meter, decoded locally from the game's combat packets. Numbers are experimental until confirmed against a live client. DPS uses accumulated in-combat time (no cap); a '~' marks a value that fell back to wall-clock. A fight ends after 10s with no combat; the last 20 are kept and the last one is restored when you relaunch. Local capture and display only - nothing is synced."));
            var title = MakeText("COMBAT METER", "h3");
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);

            // The block starts with null text, and the StatusText binding supplies its content.
            var status = MakeText(null, "dim", "mono");
            status.FontSize = 11.5;
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));

            var content = new StackPanel { Spacing = 4 };
            content.Children.Add(header);
            content.Children.Add(status);
            return CreatePanel(content, null);
        }

        /// <summary>
        /// Each button's "primary" class follows its view flag, so the active view is highlighted.
        /// The row is not wrapped in CreatePanel, so it stays visible in both views.
        /// </summary>
        private Control BuildViewSwitcher()
        {
            var switcher = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var label = MakeText("VIEW", "th");
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0, 0, 4, 0);
            switcher.Children.Add(label);
            // No parameter is given, so these commands receive no CommandParameter.
            switcher.Children.Add(CreateToggleButton("Live meter", "ShowLiveCommand", "IsLiveView"));
            switcher.Children.Add(CreateToggleButton("Fights", "ShowFightsCommand", "IsFightsView"));
            return switcher;
        }

        private Control BuildSummaryPanel()
        {
            var content = new StackPanel { Spacing = 12 };

            var toolbar = new DockPanel();
            var reset = new Button { Content = "Reset" };
            // Reset is docked right and added first. The scope toggles, added last, fill the rest
            // of the toolbar because DockPanel's last child takes the remaining space.
            DockPanel.SetDock(reset, Dock.Right);
            reset.Bind(Button.CommandProperty, new Binding("ResetCommand"));
            reset.VerticalAlignment = VerticalAlignment.Center;
            toolbar.Children.Add(reset);

            var scope = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            var scopeLabel = MakeText("SCOPE", "th");
            scopeLabel.VerticalAlignment = VerticalAlignment.Center;
            scopeLabel.Margin = new Thickness(0, 0, 4, 0);
            scope.Children.Add(scopeLabel);
            // Both scope buttons share SetScopeCommand and differ only in their string parameter,
            // "Self" or "Party". Each button is highlighted by its own flag.
            scope.Children.Add(CreateToggleButton("Self", "SetScopeCommand", "IsSelfScope", "Self"));
            scope.Children.Add(CreateToggleButton("Party", "SetScopeCommand", "IsPartyScope", "Party"));
            toolbar.Children.Add(scope);
            content.Children.Add(toolbar);

            var warning = MakeText(null, "warn");
            warning.FontSize = 11.5;
            warning.TextWrapping = TextWrapping.Wrap;
            // The text is fixed, and only its visibility is bound. It shows while
            // ShowSelfUnknownWarning is true.
            ShowWhen(warning, "ShowSelfUnknownWarning");
            warning.Text = "The local player has not been identified yet (waiting for a Join / zone-in). Rows appear once you zone in - switch maps or re-enter the world to identify yourself.";
            content.Children.Add(warning);

            var noParty = MakeText(null, "muted");
            noParty.FontSize = 11.5;
            noParty.TextWrapping = TextWrapping.Wrap;
            ShowWhen(noParty, "ShowNoPartyNote");
            noParty.Text = "No party detected - showing your own data until party members are seen.";
            content.Children.Add(noParty);

            var stateRow = new DockPanel();
            var elapsed = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
            // The elapsed block is docked right before the state block is added, so the state
            // block fills the left side of the row.
            DockPanel.SetDock(elapsed, Dock.Right);
            var elapsedLabel = MakeText("FIGHT ELAPSED", "th");
            elapsedLabel.TextAlignment = TextAlignment.Right;
            elapsed.Children.Add(elapsedLabel);
            var elapsedValue = MakeText(null, "v", "mono");
            elapsedValue.Bind(TextBlock.TextProperty, new Binding("FightElapsed"));
            elapsedValue.TextAlignment = TextAlignment.Right;
            elapsed.Children.Add(elapsedValue);
            stateRow.Children.Add(elapsed);

            var state = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            state.Children.Add(MakeText("STATE", "th"));
            var stateText = new TextBlock();
            stateText.Bind(TextBlock.TextProperty, new Binding("StateText"));
            var stateChip = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            stateChip.Classes.Add("chip");
            // While InCombat is true the chip also carries the "good" class, which changes its
            // styling. Otherwise it keeps only "chip".
            stateChip.BindClass("good", new Binding("InCombat"), null);
            stateChip.Child = stateText;
            state.Children.Add(stateChip);
            stateRow.Children.Add(state);
            content.Children.Add(stateRow);

            var totals = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            totals.Children.Add(CreateStatChip("DMG", "TotalDamage"));
            totals.Children.Add(CreateStatChip("HEAL", "TotalHeal"));
            totals.Children.Add(CreateStatChip("TAKEN", "TotalTaken"));
            // The burst chip gets the extra "accn" class on top of "chip", so it can be styled
            // apart from the three totals.
            totals.Children.Add(CreateStatChip("5s BURST DPS", "BurstDps", "accn"));
            content.Children.Add(totals);

            return CreatePanel(content, "IsLiveView");
        }

        private Control BuildMeterPanel()
        {
            var content = new StackPanel { Spacing = 4 };

            var header = new DockPanel();
            var info = CreateInfoChip("%TOT = share of the scope's total damage. SHARE bar = damage vs the #1 actor. TAKEN % is normalized against taken totals. Sub-rows break each actor down per spell (icon · name · value · ticks · % of that actor). Save a fight from the Fights view to keep and diff it.");
            // The legend chip is hidden while there are no rows, because it explains columns that
            // are not shown then.
            ShowWhen(info, "HasRows");
            header.Children.Add(info);
            var title = MakeText("METER", "h3");
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);
            content.Children.Add(header);

            var empty = MakeText(null, "dim");
            empty.FontSize = 12;
            empty.Text = "No combat recorded yet.";
            // A leading "!" in an Avalonia binding path negates the value. The empty message and
            // the column header row are therefore never shown together.
            ShowWhen(empty, "!HasRows");
            content.Children.Add(empty);

            var share = HeaderCell("SHARE", true);
            share.Margin = new Thickness(0, 0, 4, 0);
            // Eight width entries match eight headers. CreateHeaderRow places headers by position,
            // so a new column needs both a header and a width entry, and the same widths in the
            // row template for the cells to line up.
            content.Children.Add(CreateHeaderRow("*,74,66,44,118,66,58,66", "HasRows", new Thickness(10, 7, 10, 7),
                HeaderCell("ACTOR"),
                HeaderCell("DAMAGE", true),
                HeaderCell("DPS", true),
                HeaderCell("%TOT", true),
                share,
                HeaderCell("HEAL", true),
                HeaderCell("HPS", true),
                HeaderCell("TAKEN", true)));

            // A plain ItemsControl is used, so meter rows cannot be selected. Each MeterRowVm item
            // gets a fresh control from BuildMeterRowItem, whose bindings resolve against that
            // item as DataContext.
            var rows = new ItemsControl();
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            rows.ItemTemplate = new FuncDataTemplate<MeterRowVm>((_, _) => BuildMeterRowItem());
            content.Children.Add(rows);

            return CreatePanel(content, "IsLiveView");
        }

        private Control BuildRecentFightsPanel()
        {
            var content = new StackPanel { Spacing = 6 };
            content.Children.Add(MakeText("RECENT FIGHTS", "h3"));

            var description = MakeText(null, "desc");
            description.TextWrapping = TextWrapping.Wrap;
            description.Text = "Last fights in memory, newest first. Save one to keep it below.";
            content.Children.Add(description);

            var empty = MakeText(null, "dim");
            empty.FontSize = 12;
            empty.Text = "No finished fights yet.";
            ShowWhen(empty, "!HasRecentFights");
            content.Children.Add(empty);

            // The margin puts a 10-pixel gap between the wide TOP column and the DAMAGE column to
            // its left.
            var top = HeaderCell("TOP");
            top.Margin = new Thickness(10, 0, 0, 0);
            // Six width entries match six headers. The last header is blank and sits over the
            // 70-pixel column at the right.
            content.Children.Add(CreateHeaderRow("82,74,90,*,180,70", "HasRecentFights", new Thickness(10, 7, 10, 7),
                HeaderCell("STARTED"),
                HeaderCell("DURATION"),
                HeaderCell("DAMAGE", true),
                top,
                HeaderCell("LABEL"),
                HeaderCell("")));

            var fights = new ItemsControl();
            fights.Bind(ItemsControl.ItemsSourceProperty, new Binding("RecentFights"));
            fights.ItemTemplate = new FuncDataTemplate<RecentFightRowVm>((_, _) => BuildRecentFightRowItem());
            content.Children.Add(fights);

            return CreatePanel(content, "IsFightsView");
        }

        /// <summary>
        /// A DockPanel is used so the intro, the empty note and the header dock to the top. The
        /// ListBox, added last, takes all remaining space.
        /// </summary>
        private Control BuildSavedFightsPanel(NameScope nameScope)
        {
            var content = new DockPanel();

            var intro = new StackPanel { Spacing = 4 };
            intro.Children.Add(MakeText("SAVED FIGHTS", "h3"));
            var description = MakeText(null, "desc");
            description.TextWrapping = TextWrapping.Wrap;
            description.Text = "Kept across restarts. Edit a label inline; select two to diff below.";
            intro.Children.Add(description);
            var tip = MakeText(null, "muted");
            tip.FontSize = 11;
            tip.TextWrapping = TextWrapping.Wrap;
            tip.Margin = new Thickness(0, 2, 0, 0);
            tip.Text = "Tip: combine a whole party's fights into one shared raid meter on the website with Raid merge (opt-in under Settings → Raid merge).";
            intro.Children.Add(tip);
            // The intro carries its own 18-pixel horizontal padding because the panel's padding is
            // set to zero below. That lets the list rows run to the panel edges.
            var introBorder = new Border { Padding = new Thickness(18, 16, 18, 10), Child = intro };
            DockPanel.SetDock(introBorder, Dock.Top);
            content.Children.Add(introBorder);

            var empty = MakeText(null, "dim");
            DockPanel.SetDock(empty, Dock.Top);
            empty.FontSize = 12;
            empty.Margin = new Thickness(18, 4, 0, 10);
            empty.Text = "No saved fights yet - Save one from Recent fights above.";
            ShowWhen(empty, "!HasSavedFights");
            content.Children.Add(empty);

            var header = CreateHeaderRow("*,96,74,140,64,44", "HasSavedFights", new Thickness(18, 8, 18, 8),
                HeaderCell("LABEL"),
                HeaderCell("DATE"),
                HeaderCell("DURATION"),
                HeaderCell("ZONE"),
                HeaderCell(""),
                HeaderCell(""));
            DockPanel.SetDock(header, Dock.Top);
            content.Children.Add(header);

            // The Name is set and also registered in the shared scope. This lets other code in the
            // class look up the list by the name "SavedList".
            var savedList = new ListBox { Name = "SavedList" };
            nameScope.Register("SavedList", savedList);
            savedList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SavedFights"));
            // Toggle mode flips an item's selection on each click without modifier keys. With
            // Multiple set, the user can pick two fights, and the hint says exactly two produce a
            // diff.
            savedList.SelectionMode = SelectionMode.Multiple | SelectionMode.Toggle;
            savedList.SelectionChanged += OnSavedSelectionChanged;
            // Disabling horizontal scrolling limits the rows to the list's width, so the
            // star-sized LABEL column shrinks instead of pushing the row sideways.
            ScrollViewer.SetHorizontalScrollBarVisibility(savedList, ScrollBarVisibility.Disabled);
            savedList.ItemTemplate = new FuncDataTemplate<SavedFightRowVm>((_, _) => BuildSavedFightRowItem());
            content.Children.Add(savedList);

            // The panel's padding is cleared after CreatePanel, which overrides whatever padding
            // the "panel" style class would apply.
            var panel = CreatePanel(content, "IsFightsView");
            panel.Padding = new Thickness(0);
            return panel;
        }

        private Control BuildDiffPanel()
        {
            var content = new StackPanel { Spacing = 6 };

            var header = new DockPanel();
            var copy = new Button { Content = "Copy diff" };
            DockPanel.SetDock(copy, Dock.Right);
            copy.Classes.Add("primary");
            copy.Bind(Button.CommandProperty, new Binding("CopyDiffCommand"));
            // Binding IsEnabled to HasDiff keeps Copy diff greyed out until a diff exists,
            // whatever the command's own CanExecute reports.
            copy.Bind(InputElement.IsEnabledProperty, new Binding("HasDiff"));
            copy.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(copy);

            var titles = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(MakeText("DIFF", "h3"));
            var hint = MakeText(null, "dim");
            hint.FontSize = 12;
            hint.Text = "Select exactly two saved fights to compare.";
            // The hint shows only while HasDiff is false. The two fight labels below are shown
            // only when it is true, so the hint and the labels never appear together.
            ShowWhen(hint, "!HasDiff");
            titles.Children.Add(hint);
            titles.Children.Add(CreateDiffLabel("DiffLabelA"));
            titles.Children.Add(CreateDiffLabel("DiffLabelB"));
            header.Children.Add(titles);
            content.Children.Add(header);

            // Seven width entries match seven headers. The d columns hold B minus A, as the legend
            // below states.
            content.Children.Add(CreateHeaderRow("*,80,66,80,66,78,66", "HasDiff", new Thickness(10, 7, 10, 7),
                HeaderCell("ACTOR"),
                HeaderCell("A DMG", true),
                HeaderCell("A DPS", true),
                HeaderCell("B DMG", true),
                HeaderCell("B DPS", true),
                HeaderCell("d DMG", true),
                HeaderCell("d DPS", true)));

            var rows = new ItemsControl();
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("DiffRows"));
            // The diff rows are hidden by their own binding, not only by the header row. This
            // keeps stale rows from showing whenever HasDiff is false.
            ShowWhen(rows, "HasDiff");
            rows.ItemTemplate = new FuncDataTemplate<DiffRowVm>((_, _) => BuildDiffRowItem());
            content.Children.Add(rows);

            var legend = MakeText(null, "muted");
            legend.FontSize = 11;
            legend.TextWrapping = TextWrapping.Wrap;
            legend.Margin = new Thickness(0, 6, 0, 0);
            legend.Text = "d = fight B minus fight A (B is the later fight).";
            content.Children.Add(legend);

            return CreatePanel(content, "IsFightsView");
        }

        /// <summary>
        /// Builds one of the two fight captions in the diff header. Its text comes from the given
        /// path, and it shows only while HasDiff is true.
        /// </summary>
        private static TextBlock CreateDiffLabel(string path)
        {
            var label = MakeText(null, "mono", "dim");
            label.FontSize = 11.5;
            label.Bind(TextBlock.TextProperty, new Binding(path));
            ShowWhen(label, "HasDiff");
            return label;
        }

        /// <summary>
        /// Wraps content in a Border with the "panel" class. A null visibleWhen leaves the panel
        /// without a visibility binding, so it is always shown.
        /// </summary>
        private static Border CreatePanel(Control child, string? visibleWhen)
        {
            var panel = new Border();
            panel.Classes.Add("panel");
            if (visibleWhen != null)
                ShowWhen(panel, visibleWhen);
            panel.Child = child;
            return panel;
        }

        /// <summary>
        /// Builds a small "ⓘ" chip whose tooltip holds the given text. It sets Dock.Right on
        /// itself, so in a DockPanel it only needs to be added before the element that should fill
        /// the rest. Outside a DockPanel that attached value has no effect.
        /// </summary>
        private static Border CreateInfoChip(string tip)
        {
            var chip = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(7, 2, 7, 2),
                Child = new TextBlock { Text = "ⓘ", FontSize = 13 }
            };
            DockPanel.SetDock(chip, Dock.Right);
            chip.Classes.Add("chip");
            ToolTip.SetTip(chip, tip);
            return chip;
        }

        /// <summary>
        /// Builds a chip with a fixed label and a value bound to valuePath. The "chip" class is
        /// added first, and any extra classes follow it.
        /// </summary>
        private static Border CreateStatChip(string label, string valuePath, params string[] extraClasses)
        {
            var value = MakeText(null, "mono");
            value.Bind(TextBlock.TextProperty, new Binding(valuePath));

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(new TextBlock { Text = label });
            content.Children.Add(value);

            var chip = new Border { Child = content };
            chip.Classes.Add("chip");
            chip.Classes.AddRange(extraClasses);
            return chip;
        }

        /// <summary>
        /// Builds a button whose command comes from commandPath and whose "primary" class follows
        /// primaryWhen. CommandParameter is assigned only when a non-null parameter is given, so
        /// parameterless buttons keep the default.
        /// </summary>
        private static Button CreateToggleButton(string content, string commandPath, string primaryWhen, object? parameter = null)
        {
            var button = new Button { Content = content };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            if (parameter != null)
                button.CommandParameter = parameter;
            button.BindClass("primary", new Binding(primaryWhen), null);
            return button;
        }

        /// <summary>
        /// Headers are placed by array index, so header i lands in column i of the width string. It
        /// is an instance method because FindStaticResource reads this control's resources.
        /// </summary>
        private Border CreateHeaderRow(string columns, string visibleWhen, Thickness padding, params TextBlock[] headers)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
            for (var i = 0; i < headers.Length; i++)
            {
                Grid.SetColumn(headers[i], i);
                grid.Children.Add(headers[i]);
            }

            var border = new Border
            {
                BorderBrush = FindStaticResource("Line2") as IBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = padding,
                Child = grid
            };
            ShowWhen(border, visibleWhen);
            return border;
        }

        /// <summary>
        /// Builds a "th" header cell. Numeric columns pass alignRight so their header lines up with
        /// right-aligned values.
        /// </summary>
        private static TextBlock HeaderCell(string text, bool alignRight = false)
        {
            var cell = MakeText(text, "th");
            if (alignRight)
                cell.TextAlignment = TextAlignment.Right;
            return cell;
        }

        /// <summary>
        /// Applies the given style classes to a new TextBlock. Callers pass null text when a
        /// binding or a later assignment supplies the content.
        /// </summary>
        private static TextBlock MakeText(string? text, params string[] classes)
        {
            var block = new TextBlock { Text = text };
            block.Classes.AddRange(classes);
            return block;
        }

        /// <summary>
        /// Binds IsVisible to a path on the DataContext. The path may start with "!" to show the
        /// control when the flag is false.
        /// </summary>
        private static void ShowWhen(Control control, string path)
        {
            control.Bind(Visual.IsVisibleProperty, new Binding(path));
        }

        /// <summary>
        /// Tries this control's resource lookup first and then falls back to the application's
        /// resources. This matters while the view is being built and may not be attached to a tree
        /// yet. It returns null when neither lookup finds the key.
        /// </summary>
        private object? FindStaticResource(string key)
        {
            if (this.TryFindResource(key, out var value))
                return value;
            if (Application.Current is { } app && app.TryFindResource(key, out value))
                return value;
            return null;
        }
    }
}

/*
 * Lists recommended protections with a checkbox each and reports which ones the user chose to turn
 * on. The constructor builds one bordered row per option and records its key and checkbox in
 * selections. Every check or uncheck reruns UpdateSummary, which reads SelectedKeys to refresh the
 * count text and enable the accept button. Options already on get a disabled checkbox, so they are
 * shown but never returned.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AegisSecurityUI
{
    /// <summary>
    /// Key is what SelectedKeys returns for a chosen row. Enabled means the protection is already
    /// on, which disables its checkbox and picks the "ALREADY ENABLED" badge.
    /// </summary>
    public sealed class RecommendedProtectionOption
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
    }

    public partial class RecommendedProtectionDialog : Window
    {
        /// <summary>
        /// Pairs each option key with its checkbox, in the order the options were given; duplicate
        /// keys are kept as separate rows.
        /// </summary>
        private readonly List<KeyValuePair<string, CheckBox>> selections = new List<KeyValuePair<string, CheckBox>>();

        public RecommendedProtectionDialog(IEnumerable<RecommendedProtectionOption> options)
        {
            InitializeComponent();
            foreach (RecommendedProtectionOption option in options)
            {
                AddOption(option);
            }
            // Handlers are attached only after IsChecked is set, so building the rows fires no
            // events; this one call sets the initial summary.
            UpdateSummary();
        }

        /// <summary>
        /// Recomputed on every read from the checkbox states.
        /// </summary>
        public List<string> SelectedKeys
        {
            get
            {
                var keys = new List<string>();
                foreach (var item in selections)
                {
                    // Requires both checked and enabled, so already-enabled options are left out
                    // even though their boxes start checked. For example, with three options and
                    // one already on, two keys are returned.
                    if (item.Value.IsChecked == true && item.Value.IsEnabled)
                    {
                        keys.Add(item.Key);
                    }
                }
                return keys;
            }
        }

        /// <summary>
        /// Builds one row as a bordered three-column grid and adds it to OptionsPanel, so the rows
        /// appear in the same order as the options.
        /// </summary>
        private void AddOption(RecommendedProtectionOption option)
        {
            var row = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(16, 21, 32)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(34, 43, 59)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            // Column widths: 46 pixels for the checkbox, remaining space for the title and
            // description, and 118 pixels for the status badge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });

            // Every row starts checked; only rows for protections that are not yet on can be
            // unchecked.
            var checkBox = new CheckBox
            {
                IsChecked = true,
                IsEnabled = !option.Enabled,
                VerticalAlignment = VerticalAlignment.Center
            };
            checkBox.Checked += Selection_Changed;
            checkBox.Unchecked += Selection_Changed;
            selections.Add(new KeyValuePair<string, CheckBox>(option.Key, checkBox));

            var copy = new StackPanel();
            copy.Children.Add(new TextBlock
            {
                Text = option.Title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12
            });
            copy.Children.Add(new TextBlock
            {
                Text = option.Description,
                Foreground = new SolidColorBrush(Color.FromRgb(147, 160, 181)),
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 12, 0)
            });

            var badge = new Border
            {
                Background = new SolidColorBrush(option.Enabled
                    ? Color.FromRgb(23, 54, 47)
                    : Color.FromRgb(29, 41, 64)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = option.Enabled ? "ALREADY ENABLED" : "WILL ENABLE",
                    Foreground = new SolidColorBrush(option.Enabled
                        ? Color.FromRgb(93, 225, 206)
                        : Color.FromRgb(143, 164, 255)),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold
                }
            };

            // The checkbox is given no column, so it stays in column 0.
            Grid.SetColumn(copy, 1);
            Grid.SetColumn(badge, 2);
            grid.Children.Add(checkBox);
            grid.Children.Add(copy);
            grid.Children.Add(badge);
            row.Child = grid;
            OptionsPanel.Children.Add(row);
        }

        private void Selection_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSummary();
        }

        /// <summary>
        /// Example: two selected gives "2 protections will be enabled."; zero shows the no-changes
        /// text and disables the accept button.
        /// </summary>
        private void UpdateSummary()
        {
            // Guards against the named summary element not being set yet; without it, the text
            // assignment below would throw.
            if (SelectionSummaryText == null)
            {
                return;
            }
            int count = SelectedKeys.Count;
            SelectionSummaryText.Text = count == 0
                ? "No new protection changes selected."
                : count + (count == 1 ? " protection will be enabled." : " protections will be enabled.");
            AcceptButton.IsEnabled = count > 0;
        }

        /// <summary>
        /// Setting DialogResult closes a window opened with ShowDialog; callers read SelectedKeys
        /// afterwards.
        /// </summary>
        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// DragMove is only valid while the left button is down, so the header drags the window
        /// only then.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}

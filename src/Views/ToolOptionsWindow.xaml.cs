/*
 * Builds a settings dialog from a tool's parameter definitions. Each ParameterDef becomes a row
 * with a label, an optional hint, an input control chosen by its Kind and, for keys ending in
 * "Path", a browse button. The controls are stored by key, and OK reads every one of them back
 * into Values as strings. Callers therefore read Values only after the dialog returns true; after
 * Cancel, Values stays the empty dictionary set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelvaRia.Core;

namespace TelvaRia.Views
{
    public partial class ToolOptionsWindow : Window
    {
        /// <summary>
        /// Keys are ParameterDef.Key; check boxes give "True" or "False", combo boxes give the
        /// selected text or "", and text and password boxes give their text.
        /// </summary>
        public Dictionary<string, string> Values { get; private set; }
        /// <summary>
        /// Holds one control per key, filled by AddRow and read by Ok_Click.
        /// </summary>
        private readonly Dictionary<string, Control> _controls = new Dictionary<string, Control>();

        public ToolOptionsWindow(ToolItem tool)
        {
            InitializeComponent();
            Values = new Dictionary<string, string>();
            Title = tool.Name + " · 参数设置";
            TitleText.Text = tool.Name;
            DescriptionText.Text = tool.Description + "（带 * 的参数按说明填写，留空一般表示使用默认值 / 全部页）";

            // With no parameters, only a message is shown and no controls are stored, so OK
            // returns an empty Values.
            if (tool.Parameters == null || tool.Parameters.Length == 0)
            {
                ParamsPanel.Children.Add(new TextBlock
                {
                    Text = "此功能无需额外设置，点「开始处理」即可。",
                    FontSize = 18,
                    Foreground = Brushes.White,
                    Margin = new Thickness(4)
                });
                return;
            }

            foreach (ParameterDef def in tool.Parameters)
            {
                AddRow(def);
            }
        }

        private void AddRow(ParameterDef def)
        {
            var border = new Border
            {
                BorderBrush = (Brush)FindResource("BrushLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4, 8, 4, 10),
                Margin = new Thickness(0, 2, 0, 2)
            };
            var grid = new Grid();
            // Three columns: a fixed 210-pixel label, the stretching input control, and an
            // auto-sized column that only a browse button uses.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 左侧：名称 + 提示
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            left.Children.Add(new TextBlock
            {
                Text = def.Label,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrEmpty(def.Hint))
            {
                left.Children.Add(new TextBlock
                {
                    Text = def.Hint,
                    FontSize = 12,
                    Foreground = (Brush)FindResource("BrushPale"),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            // 中间控件
            Control ctrl;
            switch (def.Kind)
            {
                case ParamKind.Choice:
                    var combo = new ComboBox
                    {
                        FontSize = 16,
                        Height = 38,
                        MinWidth = 220,
                        VerticalContentAlignment = VerticalAlignment.Center
                    };
                    // A null Choices list gives an empty combo box.
                    foreach (string c in def.Choices ?? new string[0]) combo.Items.Add(c);
                    // The default is selected only if it exactly matches an item; otherwise the
                    // first item is selected, and an empty list leaves no selection, which OK
                    // reads as "".
                    if (!string.IsNullOrEmpty(def.DefaultValue) && combo.Items.Contains(def.DefaultValue)) combo.SelectedItem = def.DefaultValue;
                    else if (combo.Items.Count > 0) combo.SelectedIndex = 0;
                    ctrl = combo;
                    break;

                case ParamKind.Check:
                    ctrl = new CheckBox
                    {
                        IsChecked = (def.DefaultValue == "True"),
                        FontSize = 16,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center,
                        Content = "是（勾选生效）"
                    };
                    break;

                case ParamKind.Password:
                    // Password boxes ignore DefaultValue and always start empty.
                    ctrl = new PasswordBox
                    {
                        FontSize = 16,
                        Height = 38,
                        MinWidth = 220,
                        Background = (Brush)FindResource("BrushDeep"),
                        Foreground = Brushes.White,
                        BorderBrush = (Brush)FindResource("BrushLine"),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(6, 0, 6, 0)
                    };
                    break;

                // Every kind other than Choice, Check and Password becomes a text box prefilled
                // with DefaultValue, or empty if it is null.
                default:
                    ctrl = new TextBox
                    {
                        Text = def.DefaultValue ?? "",
                        FontSize = 16,
                        Height = 38,
                        MinWidth = 220,
                        Background = (Brush)FindResource("BrushDeep"),
                        Foreground = Brushes.White,
                        BorderBrush = (Brush)FindResource("BrushLine"),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(6, 0, 6, 0)
                    };
                    break;
            }
            Grid.SetColumn(ctrl, 1);
            grid.Children.Add(ctrl);
            // A duplicate key adds a second visible row but replaces the first control here, so
            // only the later row's value is read on OK.
            _controls[def.Key] = ctrl;

            // 右侧：仅文件/文件夹路径给"浏览"按钮
            if (def.Key.EndsWith("Path", StringComparison.OrdinalIgnoreCase))
            {
                var browse = new Button
                {
                    Content = "浏览",
                    Style = (Style)FindResource("FlatButtonStyle"),
                    MinWidth = 84,
                    MinHeight = 38,
                    Margin = new Thickness(8, 0, 0, 0),
                    Tag = ctrl
                };
                browse.Click += Browse_Click;
                Grid.SetColumn(browse, 2);
                grid.Children.Add(browse);
            }

            border.Child = grid;
            ParamsPanel.Children.Add(border);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // Only a text box can take a chosen path; if a "Path" key belongs to another kind of
            // control, the button does nothing.
            var box = (btn == null ? null : btn.Tag as TextBox);
            if (box == null) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择图片文件",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.gif|所有文件|*.*"
            };
            // The box changes only when a file is picked and still exists; cancelling leaves the
            // text as it was.
            if (dlg.ShowDialog() == true && File.Exists(dlg.FileName)) box.Text = dlg.FileName;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A fresh dictionary each time, so values from an earlier OK do not carry over.
            Values = new Dictionary<string, string>();
            foreach (KeyValuePair<string, Control> kv in _controls)
            {
                // Each stored control matches exactly one of these type checks, because AddRow
                // creates only these four kinds.
                var tb = kv.Value as TextBox;
                if (tb != null) { Values[kv.Key] = tb.Text; continue; }
                var pb = kv.Value as PasswordBox;
                if (pb != null) { Values[kv.Key] = pb.Password; continue; }
                var cb = kv.Value as ComboBox;
                // Items are the strings from Choices, so ToString returns the choice text
                // unchanged.
                if (cb != null) { Values[kv.Key] = cb.SelectedItem == null ? "" : cb.SelectedItem.ToString(); continue; }
                var chk = kv.Value as CheckBox;
                if (chk != null) { Values[kv.Key] = chk.IsChecked == true ? "True" : "False"; continue; }
            }
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

/*
 * Builds an options dialog entirely in code. It shows a read-only copy of the main window's
 * recognized text above a transformed version, and recomputes the transformed version through a
 * fixed chain of text filters whenever any of the eighteen checkboxes is ticked or unticked. The
 * constructor reads the source text once from the application's MainWindow and keeps it in
 * _initialText and in the upper text box. Every recompute starts again from that box, so unticking
 * an option simply drops its step. Each filter takes a string and returns a string without
 * touching window state, and most of them split on Environment.NewLine, work line by line and
 * rejoin. Apply and Undo do not edit the main window themselves: they raise OptimizationCompleted
 * or UndoOptimization with the text for subscribers to act on, and they switch the Undo button on
 * or off.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Text.RegularExpressions;

namespace NorlaTro
{
    /// <summary>
    /// 文本优化策略窗口
    /// </summary>
    public class OptimizeWindow : Window
    {
        /// <summary>
        /// Read-only holder of the source text; UpdateOptimizedText always begins from this box's
        /// content, not from the previous result.
        /// </summary>
        private TextBox txtOriginalText;
        /// <summary>
        /// Shows the output of the last recompute or undo; its current content is exactly what
        /// Apply sends out.
        /// </summary>
        private TextBox txtOptimizedText;
        private CheckBox chkRemoveDuplicates;
        private CheckBox chkFixPunctuation;
        private CheckBox chkNormalizeWhitespace;
        private CheckBox chkFilterNoise;
        private CheckBox chkRemoveEnglish;
        private CheckBox chkRemoveNumbers;
        private CheckBox chkRemoveSingleCharLines;
        private CheckBox chkRemoveEmptyLines;
        private CheckBox chkSortLines;
        private CheckBox chkFixCommonErrors;
        private CheckBox chkRemoveSpecialChars;
        private CheckBox chkTraditionalToSimplified;
        private CheckBox chkArabicToChineseNumbers;
        private CheckBox chkMergeSplitLines;
        private CheckBox chkCleanEdgeNoise;
        private CheckBox chkAddChineseEnglishSpace;
        private CheckBox chkFullWidthToHalfWidth;
        private CheckBox chkCleanRepeatedPunctuation;
        /// <summary>
        /// Starts disabled and becomes clickable only after Apply or a call to EnableUndoButton;
        /// clicking it disables it again.
        /// </summary>
        private Button btnUndo;
        private Button btnApply;
        private Button btnCancel;

        /// <summary>
        /// Snapshot of the main window's text taken in the constructor, stays empty if no
        /// MainWindow is found, and is the payload Undo sends back.
        /// </summary>
        private string _initialText = string.Empty;

        /// <summary>
        /// Raised by Apply with the optimized text as the argument; the window does not write that
        /// text anywhere itself.
        /// </summary>
        public event EventHandler<string> OptimizationCompleted;
        /// <summary>
        /// Raised by Undo with _initialText so a subscriber can restore the text that was in place
        /// when the dialog opened.
        /// </summary>
        public event EventHandler<string> UndoOptimization;

        /// <summary>
        /// Assembles the whole visual tree in code, then loads the source text, then wires the
        /// checkbox events. Because every checkbox starts unchecked, the first UpdateOptimizedText
        /// call just copies the original text into the lower box.
        /// </summary>
        public OptimizeWindow()
        {
            Title = "文本优化策略";
            Width = 860;
            Height = 750;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.CanResize;
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));

            // Shared font and brushes are created once and passed to the helper builders, so every
            // card, label and checkbox uses the same instances.
            var font        = new FontFamily("Segoe UI, Microsoft YaHei");
            var textPrimary = new SolidColorBrush(Color.FromRgb(31, 41, 55));
            var textSecond  = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            var borderColor = new SolidColorBrush(Color.FromRgb(229, 231, 235));
            var cardBg      = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            var accentGreen = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            var labelDimColor = new SolidColorBrush(Color.FromRgb(156, 163, 175));

            // 根容器 Grid
            var rootGrid = new Grid { Margin = new Thickness(24) };
            // Three rows: title and buttons size to their content, and the star row gives all
            // remaining height to the text and options area.
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 标题
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 内容区（左右并排）
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 按钮行

            // ===== 标题 =====
            var titleText = new TextBlock
            {
                Text = "文本优化策略",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 16),
                FontFamily = font,
                Foreground = textPrimary
            };
            Grid.SetRow(titleText, 0);
            rootGrid.Children.Add(titleText);

            // ===== 第二行：左右两栏（左侧原始/优化文本各占一半，右侧优化选项）=====
            var contentGrid = new Grid();
            // The left column takes whatever width remains after the options panel's fixed 300
            // pixels, so resizing the window only widens or narrows the text boxes.
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

            // 左侧：上下两个等分的文本框容器
            var leftArea = new Grid { Margin = new Thickness(0, 0, 16, 0) };
            // Two equal star rows split the left area's height evenly between the original and
            // optimized text cards.
            leftArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            leftArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 原始文本
            var origStack = new StackPanel();
            origStack.Children.Add(new TextBlock
            {
                Text = "原始文本",
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(18, 14, 18, 8),
                FontFamily = font,
                Foreground = textSecond
            });
            // Read-only and borderless so it reads as a label-like panel inside its card;
            // AcceptsReturn with wrapping keeps multi-line text and line breaks visible.
            txtOriginalText = new TextBox
            {
                TextWrapping = TextWrapping.Wrap,
                IsReadOnly = true,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18, 0, 18, 14),
                FontFamily = font,
                FontSize = 13,
                Foreground = textPrimary,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            origStack.Children.Add(txtOriginalText);
            // The 12-pixel bottom margin on the upper card is the only gap between the two cards,
            // since the lower card gets no margin.
            var origBorder = CreateCard(origStack, new Thickness(0, 0, 0, 12), cardBg, borderColor);
            Grid.SetRow(origBorder, 0);

            // 优化后文本
            var optStack = new StackPanel();
            optStack.Children.Add(new TextBlock
            {
                Text = "优化后文本",
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(18, 14, 18, 8),
                FontFamily = font,
                Foreground = accentGreen
            });
            txtOptimizedText = new TextBox
            {
                TextWrapping = TextWrapping.Wrap,
                IsReadOnly = true,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18, 0, 18, 14),
                FontFamily = font,
                FontSize = 13,
                Foreground = textPrimary,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            optStack.Children.Add(txtOptimizedText);
            var optBorder = CreateCard(optStack, null, cardBg, borderColor);
            Grid.SetRow(optBorder, 1);

            leftArea.Children.Add(origBorder);
            leftArea.Children.Add(optBorder);
            Grid.SetColumn(leftArea, 0);

            // 右侧：优化选项面板（额外 DockPanel 包停靠标题 + ScrollViewer）
            var optionsBorder = new Border
            {
                Background = cardBg,
                CornerRadius = new CornerRadius(12),
                BorderBrush = borderColor,
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 2,
                    Color = Colors.Black,
                    Opacity = 0.08
                }
            };
            // A DockPanel fills with its last child by default, so the header docked on top keeps
            // its height and the ScrollViewer takes the rest and scrolls only the checkbox list.
            var optionsDock = new DockPanel();
            // 标题固定停靠在顶部
            var optionsHeader = new TextBlock
            {
                Text = "优化选项",
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(18, 14, 18, 12),
                FontFamily = font,
                Foreground = textSecond
            };
            // Docking the header on top keeps the title fixed while the options list scrolls
            // beneath it.
            DockPanel.SetDock(optionsHeader, Dock.Top);
            // 滚动区域
            var optionsScrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(18, 0, 12, 14)
            };

            // 优化选项内容
            var optionsPanel = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            // 分类标题 - 文本清理
            var cleanTitle = new TextBlock 
            { 
                Text = "文本清理", 
                FontSize = 11, 
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6), 
                FontFamily = font, 
                Foreground = labelDimColor 
            };
            optionsPanel.Children.Add(cleanTitle);

            // 文本清理选项
            chkRemoveDuplicates     = CreateStyledCheckBox("移除连续重复文本", font, textPrimary);
            // Each checkbox comes from the same factory, so all of them start unchecked with
            // identical font, size and spacing.
            chkFilterNoise          = CreateStyledCheckBox("过滤无意义单字/双字", font, textPrimary);
            chkRemoveSingleCharLines = CreateStyledCheckBox("移除单个字符的行", font, textPrimary);
            chkRemoveEmptyLines     = CreateStyledCheckBox("移除空行", font, textPrimary);
            chkNormalizeWhitespace  = CreateStyledCheckBox("移除空白字符", font, textPrimary);
            chkRemoveSpecialChars   = CreateStyledCheckBox("移除乱码和特殊符号", font, textPrimary);
            chkMergeSplitLines      = CreateStyledCheckBox("合并被拆断的行", font, textPrimary);
            chkCleanEdgeNoise       = CreateStyledCheckBox("首尾乱码清理", font, textPrimary);

            // Panel order only sets display order; the order in which checked options are applied
            // is fixed separately in UpdateOptimizedText.
            optionsPanel.Children.Add(chkRemoveDuplicates);
            optionsPanel.Children.Add(chkFilterNoise);
            optionsPanel.Children.Add(chkRemoveSingleCharLines);
            optionsPanel.Children.Add(chkRemoveEmptyLines);
            optionsPanel.Children.Add(chkNormalizeWhitespace);
            optionsPanel.Children.Add(chkRemoveSpecialChars);
            optionsPanel.Children.Add(chkMergeSplitLines);
            optionsPanel.Children.Add(chkCleanEdgeNoise);

            // 分割线
            var separator = new Border
            {
                Height = 1,
                Background = borderColor,
                Margin = new Thickness(0, 6, 0, 12)
            };
            optionsPanel.Children.Add(separator);

            // 分类标题 - 文本转换
            var convertTitle = new TextBlock 
            { 
                Text = "文本转换", 
                FontSize = 11, 
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6), 
                FontFamily = font, 
                Foreground = labelDimColor 
            };
            optionsPanel.Children.Add(convertTitle);

            // 文本转换选项
            chkFixPunctuation = CreateStyledCheckBox("修复和规范标点符号", font, textPrimary);
            // The conversion group shares the same factory defaults as the cleanup group above.
            chkFixCommonErrors = CreateStyledCheckBox("修复常见OCR错误", font, textPrimary);
            chkTraditionalToSimplified = CreateStyledCheckBox("繁体转简体", font, textPrimary);
            chkArabicToChineseNumbers = CreateStyledCheckBox("阿拉伯数字转汉字", font, textPrimary);
            chkRemoveEnglish = CreateStyledCheckBox("移除英文文本", font, textPrimary);
            chkRemoveNumbers = CreateStyledCheckBox("移除数字", font, textPrimary);
            chkSortLines = CreateStyledCheckBox("按行排序", font, textPrimary);
            chkAddChineseEnglishSpace = CreateStyledCheckBox("中英文间加空格", font, textPrimary);
            chkFullWidthToHalfWidth = CreateStyledCheckBox("全角数字转半角", font, textPrimary);
            chkCleanRepeatedPunctuation = CreateStyledCheckBox("重复标点清理", font, textPrimary);

            // The conversion options appear under the separator in this order, which again differs
            // from the order in which they run.
            optionsPanel.Children.Add(chkFixPunctuation);
            optionsPanel.Children.Add(chkFixCommonErrors);
            optionsPanel.Children.Add(chkTraditionalToSimplified);
            optionsPanel.Children.Add(chkArabicToChineseNumbers);
            optionsPanel.Children.Add(chkRemoveEnglish);
            optionsPanel.Children.Add(chkRemoveNumbers);
            optionsPanel.Children.Add(chkSortLines);
            optionsPanel.Children.Add(chkAddChineseEnglishSpace);
            optionsPanel.Children.Add(chkFullWidthToHalfWidth);
            optionsPanel.Children.Add(chkCleanRepeatedPunctuation);

            // Only the checkbox list sits inside the ScrollViewer, so a long list scrolls while
            // the header above stays put.
            optionsScrollViewer.Content = optionsPanel;

            // 将标题与滚动区域组合到 DockPanel 中
            optionsDock.Children.Add(optionsHeader);
            optionsDock.Children.Add(optionsScrollViewer);
            optionsBorder.Child = optionsDock;
            Grid.SetColumn(optionsBorder, 1);

            contentGrid.Children.Add(leftArea);
            contentGrid.Children.Add(optionsBorder);
            Grid.SetRow(contentGrid, 1);
            rootGrid.Children.Add(contentGrid);

            // ===== 底部按钮行 =====
            var btnStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };

            // 撤销按钮（主题色 #F59E0B）
            btnUndo = new Button
            {
                Content = "撤销",
                Width = 88,
                Height = 36,
                Margin = new Thickness(0, 0, 10, 0),
                FontFamily = font,
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                IsEnabled = false,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = CreateRoundedButtonTemplate(new CornerRadius(8), isWarning: true)
            };
            // The undo template paints its own fixed orange background, so the Background set on
            // this button is not what appears on screen.
            btnUndo.Click += BtnUndo_Click;

            // 取消按钮
            btnCancel = new Button
            {
                Content = "取消",
                Width = 88,
                Height = 36,
                Margin = new Thickness(0, 0, 10, 0),
                FontFamily = font,
                FontSize = 13,
                FontWeight = FontWeights.Medium
            };
            btnCancel.Click += BtnCancel_Click;

            // 应用按钮（渐变蓝）
            btnApply = new Button
            {
                Content = "应用",
                Width = 88,
                Height = 36,
                FontFamily = font,
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = CreateGradientButtonTemplate()
            };
            // Apply leaves the window open, so the user can raise several applies and then undo
            // from the same dialog.
            btnApply.Click += BtnApply_Click;

            btnStack.Children.Add(btnUndo);
            btnStack.Children.Add(btnCancel);
            btnStack.Children.Add(btnApply);

            Grid.SetRow(btnStack, 2);
            rootGrid.Children.Add(btnStack);

            // The rest of the constructor assumes the full visual tree is built, because it writes
            // into the text boxes and subscribes to the checkboxes.
            Content = rootGrid;

            // 获取主窗口的OCR结果并应用优化
            var mainWin = Application.Current.MainWindow as MainWindow;
            // When the application's main window is not a MainWindow, both text boxes stay empty
            // and _initialText stays empty, so Undo would send an empty string.
            if (mainWin != null)
            {
                // The text is read once here; later edits in the main window do not reach this
                // dialog.
                _initialText = mainWin.txtResult.Text;
                txtOriginalText.Text = _initialText;
                // All options are still unchecked at this point, so the lower box receives an
                // unchanged copy of the original text.
                UpdateOptimizedText();
            }

            // 复选框事件处理
            foreach (var chk in new[] { 
                chkRemoveDuplicates, chkFixPunctuation, chkNormalizeWhitespace, chkFilterNoise, 
                chkRemoveEnglish, chkRemoveNumbers, chkRemoveSingleCharLines, chkRemoveEmptyLines, 
                chkSortLines, chkFixCommonErrors, chkRemoveSpecialChars, chkTraditionalToSimplified,
                chkArabicToChineseNumbers, chkMergeSplitLines, chkCleanEdgeNoise,
                chkAddChineseEnglishSpace, chkFullWidthToHalfWidth, chkCleanRepeatedPunctuation
            })
            {
                // Ticking and unticking both rerun the full chain from the original text, so
                // turning an option off restores the output without any stored history.
                chk.Checked += (s, e) => UpdateOptimizedText();
                chk.Unchecked += (s, e) => UpdateOptimizedText();
            }
        }

        /// <summary>
        /// Builds a Border containing only a centered ContentPresenter and no triggers, so hover,
        /// press and disabled states all look the same; IsEnabled still blocks clicks.
        /// </summary>
        private ControlTemplate CreateRoundedButtonTemplate(CornerRadius cornerRadius, bool isWarning)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border), "border");
            border.SetValue(Border.CornerRadiusProperty, cornerRadius);
            // The brush is baked into the template instead of bound to the button's Background, so
            // changing Background later has no visible effect.
            border.SetValue(Border.BackgroundProperty, isWarning ? new SolidColorBrush(Color.FromRgb(245, 158, 11)) : Brushes.Blue);
            
            // The ContentPresenter shows the button's Content; the text's color comes from the
            // Foreground set on the button itself.
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(contentPresenter);
            
            template.VisualTree = border;
            return template;
        }
        
        /// <summary>
        /// Same structure as the rounded template, but adds 16 by 8 padding, a vertical gradient
        /// fill and a soft drop shadow on the Border.
        /// </summary>
        private ControlTemplate CreateGradientButtonTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border), "border");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.PaddingProperty, new Thickness(16, 8, 16, 8));
            
            // 渐变：#3B82F6 -> #2563EB
            var linearGradientBrush = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop(Color.FromRgb(59, 130, 246), 0),  // #3B82F6
                    new GradientStop(Color.FromRgb(37, 99, 235), 1)     // #2563EB
                },
                new System.Windows.Point(0, 0),
                new System.Windows.Point(0, 1)
            );
            // Start point (0,0) and end point (0,1) run the gradient from the top edge to the
            // bottom edge of the button.
            border.SetValue(Border.BackgroundProperty, linearGradientBrush);
            border.SetValue(Border.EffectProperty, new DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 2,
                Color = Colors.Black,
                Opacity = 0.12
            });
            
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(contentPresenter);
            
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Recomputes the lower box by feeding the original text through every checked filter in
        /// turn, each step receiving the previous step's output.
        /// </summary>
        private void UpdateOptimizedText()
        {
            // Starting from the original box instead of the current output keeps each recompute
            // independent of earlier toggles.
            string result = txtOriginalText.Text;

            // The order is fixed here and matters. For example, RemoveDuplicates runs before
            // SortLines, so equal lines that only become neighbors after sorting stay duplicated.
            if (chkRemoveDuplicates.IsChecked == true) result = RemoveDuplicates(result);
            if (chkRemoveSingleCharLines.IsChecked == true) result = RemoveSingleCharLines(result);
            if (chkRemoveEmptyLines.IsChecked == true) result = RemoveEmptyLines(result);
            // SortLines runs before FilterNoise and the later steps, so lines those steps drop or
            // merge were already in sorted positions.
            if (chkSortLines.IsChecked == true) result = SortLines(result);
            if (chkFilterNoise.IsChecked == true) result = FilterNoise(result);
            if (chkRemoveEnglish.IsChecked == true) result = RemoveEnglish(result);
            if (chkRemoveNumbers.IsChecked == true) result = RemoveNumbers(result);
            // Whitespace collapsing runs before FixCommonErrors, so runs of spaces are already
            // single spaces when that step looks for patterns with exactly one space.
            if (chkNormalizeWhitespace.IsChecked == true) result = NormalizeWhitespace(result);
            if (chkFixPunctuation.IsChecked == true) result = FixPunctuation(result);
            if (chkFixCommonErrors.IsChecked == true) result = FixCommonErrors(result);
            if (chkRemoveSpecialChars.IsChecked == true) result = RemoveSpecialChars(result);
            if (chkTraditionalToSimplified.IsChecked == true) result = TraditionalToSimplified(result);
            if (chkArabicToChineseNumbers.IsChecked == true) result = ArabicToChineseNumbers(result);
            // Merging runs after all line-dropping steps, so it joins only the lines that survived
            // them.
            if (chkMergeSplitLines.IsChecked == true) result = MergeSplitLines(result);
            if (chkCleanEdgeNoise.IsChecked == true) result = CleanEdgeNoise(result);
            // This step runs before FullWidthToHalfWidth, so full-width letters and digits do not
            // match its ASCII classes and get no added space.
            if (chkAddChineseEnglishSpace.IsChecked == true) result = AddChineseEnglishSpace(result);
            if (chkFullWidthToHalfWidth.IsChecked == true) result = FullWidthToHalfWidth(result);
            if (chkCleanRepeatedPunctuation.IsChecked == true) result = CleanRepeatedPunctuation(result);

            // Assigning Text replaces the whole content of the lower box.
            txtOptimizedText.Text = result;
        }

        /// <summary>
        /// Collapses runs of identical consecutive lines into one, comparing trimmed text. The
        /// output is also trimmed and has no blank lines.
        /// </summary>
        private string RemoveDuplicates(string text)
        {
            // RemoveEmptyEntries drops only truly empty lines; whitespace-only lines are skipped
            // by the check below without resetting previousLine. For example, lines "a", " ", "a"
            // give one "a".
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var uniqueLines = new System.Collections.Generic.List<string>();
            var previousLine = string.Empty;

            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                // Only the immediately preceding kept line is compared, so "a", "b", "a" stays
                // three lines.
                if (!string.IsNullOrWhiteSpace(trimmedLine) && trimmedLine != previousLine)
                {
                    uniqueLines.Add(trimmedLine);
                    previousLine = trimmedLine;
                }
            }

            return string.Join(Environment.NewLine, uniqueLines);
        }

        /// <summary>
        /// Converts ASCII punctuation to full-width forms line by line, collapses repeated
        /// identical marks and repeated spaces, and trims each line. Empty input is returned as is.
        /// </summary>
        private string FixPunctuation(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // StringSplitOptions.None keeps empty lines, so the line structure survives, apart
            // from trimming.
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            var result = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                var processedLine = line;

                // 中英文标点替换
                processedLine = Regex.Replace(processedLine, @"(?<!\d),(?!\d)", "，");
                // Commas and periods are converted only when neither neighbor is a digit. So
                // "1,000" and "3.14" keep their marks, while "end." becomes "end。" and "a,b"
                // becomes "a，b".
                processedLine = Regex.Replace(processedLine, @"(?<!\d)\.(?!\d)", "。");
                processedLine = processedLine.Replace(";", "；");
                // The replacements from here on ignore context, so a time such as "12:30" becomes
                // "12：30" and parentheses around English text also turn full-width.
                processedLine = processedLine.Replace(":", "：");
                processedLine = processedLine.Replace("?", "？");
                processedLine = processedLine.Replace("!", "！");
                processedLine = processedLine.Replace("(", "（");
                processedLine = processedLine.Replace(")", "）");

                // 移除连续重复标点（保留一个）
                processedLine = Regex.Replace(processedLine, @"([，。；：？！])\1+", "$1");

                // 去除多余空格
                processedLine = Regex.Replace(processedLine, @"  +", " ");

                // Trimming runs after collapsing spaces, so leading and trailing single spaces
                // left by the collapse are removed too.
                result.Add(processedLine.Trim());
            }

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Reduces each line's runs of spaces and tabs to one space and trims it, then shrinks runs
        /// of blank lines to a single blank line and trims the whole text.
        /// </summary>
        private string NormalizeWhitespace(string text)
        {
            // 标准化空白字符：将连续空白替换为单个空格
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            var result = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                // Only spaces and tabs are collapsed; other whitespace such as full-width spaces
                // stays inside the line.
                var normalized = Regex.Replace(line, @"[ \t]+", " ").Trim();
                result.Add(normalized);
            }

            // 将连续的空行合并为单个空行
            var rejoined = string.Join(Environment.NewLine, result);
            // With "\r\n" line ends, "a" followed by two blank lines and "b" is "a\r\n\r\n\r\nb";
            // the three breaks match and become two, leaving one blank line.
            rejoined = Regex.Replace(rejoined, @"(\r?\n){3,}", Environment.NewLine + Environment.NewLine);

            // The final Trim also removes blank lines at the very start and end of the text.
            return rejoined.Trim();
        }

        /// <summary>
        /// Drops lines judged to be stray recognition fragments, using fixed character lists and
        /// length and letter-count rules. Kept lines are trimmed, and empty lines disappear.
        /// </summary>
        private string FilterNoise(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Membership is checked only against the line's Chinese characters, so a line whose
            // single Chinese character is in this list is dropped even if it also holds digits or
            // symbols, such as "A茶1".
            var meaninglessChars = new[] { "茶", "电", "公", "中", "大", "福", "酒", "楼", "餐", "银", "龙", "馆", "影", "视", "剧", "场", "戏", "歌", "舞", "画", "书", "字", "图", "小", "少" };
            var badCombinations = new[] { "的电", "是中", "在的", "有了", "公中", "福酒", "酒楼", "餐厅", "银行", "影院", "剧场", "歌舞", "书画" };

            // Whitespace-only lines survive the split but end up trimmed to empty and kept,
            // because none of the rules below match an empty string.
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var result = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                var trimmed = line.Trim();

                // 跳过单个英文字母（可能是光标）
                if (Regex.IsMatch(trimmed, @"^[a-zA-Z]$") && trimmed.Length == 1)
                    continue;

                // 跳过单个数字（可能是页码）
                if (Regex.IsMatch(trimmed, @"^[0-9]$") && trimmed.Length == 1)
                    continue;

                // 提取中文字符用于判断
                var chineseOnly = Regex.Replace(trimmed, @"[^\u4e00-\u9fa5]", "");

                // 跳过单字无意义词
                if (chineseOnly.Length == 1 && Array.IndexOf(meaninglessChars, chineseOnly) >= 0)
                    continue;

                // 跳过坏双字词
                if (chineseOnly.Length == 2 && Array.IndexOf(badCombinations, chineseOnly) >= 0)
                    continue;

                // 跳过明显噪点：短行中中文极少而英文较多
                var chineseCount = Regex.Matches(trimmed, @"[\u4e00-\u9fa5]").Count;
                // Example: "ab中" has one Chinese character, two letters and length 3, so it is
                // dropped; "ab中文字好" has length 7 and is kept.
                var englishCount = Regex.Matches(trimmed, @"[a-zA-Z]").Count;
                if (chineseCount <= 2 && englishCount >= 2 && trimmed.Length <= 5)
                    continue;

                // 跳过可能是混杂噪点的行（中英混杂很短且无意义）
                if (trimmed.Length <= 4)
                {
                    // 如果行中包含混杂的中英文且很短，可能是噪点
                    if (Regex.IsMatch(trimmed, @"[\u4e00-\u9fa5][a-zA-Z]|[a-zA-Z][\u4e00-\u9fa5]"))
                    {
                        // 检查是否有其他有效内容
                        var otherContent = Regex.Replace(trimmed, @"[a-zA-Z]", "").Trim();
                        // Example: "中a" has an adjacent Chinese-letter pair and becomes "中" once
                        // letters are removed, length 1, so it is dropped; "中文a" leaves "中文" and
                        // is kept.
                        if (otherContent.Length <= 1)
                            continue;
                    }
                }

                // Every line that reaches here is kept in its trimmed form.
                result.Add(trimmed);
            }

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Deletes ASCII letters only, so full-width and accented letters remain. Lines left blank
        /// are removed, and the rest are trimmed.
        /// </summary>
        private string RemoveEnglish(string text)
        {
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var result = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                // For example, "Hello 世界" becomes " 世界" and is then trimmed to "世界".
                var processedLine = Regex.Replace(line, @"[a-zA-Z]", "");
                if (!string.IsNullOrWhiteSpace(processedLine))
                {
                    result.Add(processedLine.Trim());
                }
            }

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Removes lines made only of digits, whitespace, periods and commas. In other lines it
        /// removes digit runs that have no Chinese character before them and no Chinese character
        /// or percent sign after them.
        /// </summary>
        private string RemoveNumbers(string text)
        {
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            var result = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                // 如果这一行是纯数字（或数字加标点），直接跳过
                if (Regex.IsMatch(line.Trim(), @"^[\d\s.,]+$"))
                    continue;

                // 处理混杂文本：
                // 移除前面不紧跟中文、后面不紧跟中文或百分号的数字（整段数字一起判断，不拆开）
                var processedLine = Regex.Replace(line, @"(?<![\u4e00-\u9fa5\d])\d+(?![\u4e00-\u9fa5%％\d])", "");

                // Empty and whitespace-only lines also end up here and are dropped. Kept lines are
                // not trimmed, so removing a number can leave double spaces, as "abc 42 xyz"
                // becomes "abc  xyz".
                if (!string.IsNullOrWhiteSpace(processedLine))
                {
                    result.Add(processedLine);
                }
            }

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Keeps only lines whose trimmed length is at least two characters, so empty,
        /// whitespace-only and one-character lines all disappear.
        /// </summary>
        private string RemoveSingleCharLines(string text)
        {
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var result = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                // Length counts UTF-16 units, so a single character outside the Basic Multilingual
                // Plane counts as two and is kept.
                if (trimmed.Length > 1)
                {
                    result.Add(trimmed);
                }
            }

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Removes empty and whitespace-only lines and trims the rest, so indentation is lost as
        /// well.
        /// </summary>
        private string RemoveEmptyLines(string text)
        {
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var result = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    result.Add(line.Trim());
                }
            }

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Drops blank lines, trims the rest and sorts them; the original order is not kept.
        /// </summary>
        private string SortLines(string text)
        {
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var result = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    result.Add(line.Trim());
                }
            }

            // List.Sort with no comparer uses the default culture-sensitive string comparison, so
            // the order depends on the current culture.
            result.Sort();

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Applies a fixed table of plain substring replacements to the whole text: a few
        /// traditional forms and misrecognitions, plus word pairs split by exactly one ASCII space.
        /// </summary>
        private string FixCommonErrors(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Keys are matched with case-sensitive ordinal string.Replace. "第 一" matches only one
            // ordinary space; two spaces or a full-width space do not match unless whitespace was
            // collapsed first.
            var corrections = new System.Collections.Generic.Dictionary<string, string>
            {
                { "混編", "混编" },
                { "中國", "中国" },
                { "共和國", "共和国" },
                { "社會", "社会" },
                { "經濟", "经济" },
                { "發展", "发展" },
                { "建設", "建设" },
                { "國家", "国家" },
                { "什麽", "什么" },
                { "甚麼", "什么" },
                { "怎麼", "怎么" },
                { "那裡", "那里" },
                { "哪裡", "哪里" },
                { "瞭", "了" },
                { "麽", "么" },
                { "己经", "已经" },
                { "己知", "已知" },
                { "一 个", "一个" },
                { "两 个", "两个" },
                { "三 个", "三个" },
                { "四 个", "四个" },
                { "五 个", "五个" },
                { "六 个", "六个" },
                { "七 个", "七个" },
                { "八 个", "八个" },
                { "九 个", "九个" },
                { "十 个", "十个" },
                { "第 一", "第一" },
                { "第 二", "第二" },
                { "第 三", "第三" },
                { "第 四", "第四" },
                { "第 五", "第五" },
                { "做 完", "做完" },
                { "没 有", "没有" },
                { "可 以", "可以" },
                { "会 的", "会的" },
                { "是 的", "是的" },
                { "我 们", "我们" },
                { "他 们", "他们" },
                { "她 们", "她们" },
                { "时 候", "时候" },
                { "什 么", "什么" },
                { "为 什", "为什" },
                { "怎 么", "怎么" },
                { "这 样", "这样" },
                { "那 样", "那样" },
                { "还 是", "还是" },
                { "或 者", "或者" },
                { "而 且", "而且" },
                { "但 是", "但是" },
                { "因 为", "因为" },
                { "所 以", "所以" },
                { "如 果", "如果" },
                { "虽 然", "虽然" },
                { "不 过", "不过" },
                { "个 人", "个人" },
                { "个 别", "个别" },
                { "些 人", "些人" }
            };

            // Each entry rescans the entire text. Overlapping keys such as "什麽" and "麽" give the
            // same result whichever is applied first.
            foreach (var correction in corrections)
            {
                text = text.Replace(correction.Key, correction.Value);
            }

            return text;
        }

        /// <summary>
        /// Strips invisible and graphic symbol characters, then keeps only lines in which at least
        /// half of the characters are Chinese, ASCII letters or digits, listed punctuation, or
        /// spaces.
        /// </summary>
        private string RemoveSpecialChars(string text)
        {
            // 增强版：移除乱码和特殊符号
            
            // 1. 移除控制字符（保留换行）和特殊UTF-8字符
            text = Regex.Replace(text, @"[\x00-\x09\x0B\x0C\x0E-\x1F\x7F-\x9F\uFFFD\uE000-\uF8FF]", "");
            
            // 2. 移除框线字符
            text = Regex.Replace(text, @"[\u2500-\u257F\u2580-\u259F\u25A0-\u25FF]", "");
            
            // 3. 处理每行，保留中英文数字和基本标点，移除其他噪点
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Lines are trimmed and empty ones dropped before the ratio test, so no division by
            // zero occurs below.
            var cleaned = new System.Collections.Generic.List<string>();
            
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed))
                    continue;
                
                // 计算有效字符（中文、英文、数字、基本标点）
                int validCount = 0;
                foreach (char c in trimmed)
                {
                    // The Chinese range here reaches U+9FFF, wider than the U+9FA5 limit used in
                    // FilterNoise. Tabs were already removed in step one and count as nothing
                    // here.
                    if ((c >= '\u4e00' && c <= '\u9fff') || // 中文
                        (c >= 'a' && c <= 'z') || // 小写英文
                        (c >= 'A' && c <= 'Z') || // 大写英文
                        (c >= '0' && c <= '9') || // 数字
                        "，。？！、；：“”‘’（）《》【】—…·,.?!;:()-[]".Contains(c) ||
                        c == ' ')
                    {
                        validCount++;
                    }
                }
                
                // 只保留有效字符占比超过50%的行
                if ((double)validCount / trimmed.Length >= 0.5)
                {
                    // The test is at least one half, so "中文##" with 2 valid characters out of 4 is
                    // kept, while "ab@@@" at 2 out of 5 is dropped.
                    cleaned.Add(trimmed);
                }
            }
            
            return string.Join(Environment.NewLine, cleaned);
        }

        /// <summary>
        /// Converts only the whole words in this small table; traditional characters outside these
        /// words are left unchanged. It runs after FixCommonErrors, which already covers several of
        /// the same words.
        /// </summary>
        private string TraditionalToSimplified(string text)
        {
            var traditionalToSimplified = new System.Collections.Generic.Dictionary<string, string>
            {
                { "混編", "混编" },
                { "中國", "中国" },
                { "人民", "人民" },
                { "共和國", "共和国" },
                { "社會", "社会" },
                { "經濟", "经济" },
                { "發展", "发展" },
                { "建設", "建设" },
                { "國家", "国家" },
                { "科技", "科技" },
                { "電腦", "电脑" },
                { "手機", "手机" },
                { "資訊", "资讯" },
                { "網路", "网络" },
                { "軟體", "软件" },
                { "硬體", "硬件" },
                { "數據", "数据" },
                { "資金", "资金" }
            };

            // Like FixCommonErrors, each pair is applied with a plain ordinal replace over the
            // full text. Pairs whose key and value are equal leave the text unchanged.
            foreach (var pair in traditionalToSimplified)
            {
                text = text.Replace(pair.Key, pair.Value);
            }

            return text;
        }

        /// <summary>
        /// Rewrites each run of digits as Chinese numerals, naming each digit with its place unit
        /// and inserting one "零" where zeros precede a nonzero digit.
        /// </summary>
        private string ArabicToChineseNumbers(string text)
        {
            // 阿拉伯数字转汉字
            string[] digits = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
            // Index k is the unit for the digit with k digits to its right, so at most nine digits
            // (up to the 亿 place) can be converted.
            string[] units = { "", "十", "百", "千", "万", "十", "百", "千", "亿" };

            // In .NET, \d also matches full-width and other Unicode decimal digits, and
            // GetNumericValue reads them, so those digits are converted here too.
            text = Regex.Replace(text, @"\d+", match =>
            {
                var num = match.Value;
                var result = "";
                var len = num.Length;
                var zeroPending = false;

                // 超出可转换位数的数字保持原样
                if (len > units.Length)
                    return num;

                // Trace "105": digit 1 at i=0 gives "一百", the 0 sets zeroPending, and the 5 then
                // adds "零" and "五", giving "一百零五".
                for (int i = 0; i < len; i++)
                {
                    var digit = (int)char.GetNumericValue(num[i]);
                    if (digit != 0)
                    {
                        // Several zeros in a row add just one "零", and trailing zeros add none, so
                        // "15000" becomes "一万五千".
                        if (zeroPending && i > 0)
                            result += digits[0];
                        // zeroPending is reset after each nonzero digit, so only zeros right before
                        // this digit trigger a "零".
                        result += digits[digit] + units[len - i - 1];
                        zeroPending = false;
                    }
                    else if (len - i - 1 == 4 && result != "" && !result.EndsWith("亿"))
                    {
                        // A zero in the 万 place still closes a nonzero 万 section, so
                        // "100000" becomes "十万" and "1000000" becomes "一百万".
                        result += units[4];
                        zeroPending = false;
                    }
                    else
                    {
                        zeroPending = true;
                    }
                }

                // The loop emits nothing for a lone zero or a run made only of zeros, such as the
                // "00" of "12:00", so that becomes one "零".
                if (result == "")
                    return digits[0];

                // 处理特殊情况：一十开头的数字
                if (result.StartsWith("一十"))
                    result = result.Substring(1);

                // 处理多余的零
                result = result.TrimEnd('零');

                // Runs longer than the units table were already returned unchanged, so a ten-digit
                // number stays in digits.
                return result;
            });

            return text;
        }

        /// <summary>
        /// Joins consecutive non-blank lines with no separator until the joined text ends in
        /// closing punctuation or reaches 30 characters. Blank lines act as paragraph breaks and
        /// are kept as empty lines.
        /// </summary>
        private string MergeSplitLines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            // Single-line text is returned untouched, without the trimming that multi-line text
            // receives.
            if (lines.Length <= 1)
                return text;

            var result = new System.Collections.Generic.List<string>();
            var currentLine = "";

            // 标点符号列表
            var punctuation = "。！？…）】》“”‘’!?";

            // For example, "今天天气" followed by "很好。" becomes "今天天气很好。", because only the second
            // line ends with "。".
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                
                // A blank line first flushes any unfinished line, so text is never merged across a
                // paragraph break.
                if (string.IsNullOrEmpty(trimmed))
                {
                    if (!string.IsNullOrEmpty(currentLine))
                    {
                        result.Add(currentLine);
                        currentLine = "";
                    }
                    result.Add("");
                    continue;
                }

                if (!string.IsNullOrEmpty(currentLine))
                {
                    // No space is inserted while joining, so English words split across lines run
                    // together.
                    currentLine += trimmed;
                }
                else
                {
                    currentLine = trimmed;
                }

                // 检查是否应该结束当前行
                if (currentLine.Length > 0)
                {
                    var lastChar = currentLine[currentLine.Length - 1];
                    // The 30-character limit is checked after appending, so one long input line
                    // can produce a result well over 30 characters.
                    if (punctuation.IndexOf(lastChar) >= 0 || currentLine.Length >= 30)
                    {
                        result.Add(currentLine);
                        currentLine = "";
                    }
                }
            }

            // Text still in the buffer at the end is written out even though it never reached
            // punctuation or the length limit.
            if (!string.IsNullOrEmpty(currentLine))
            {
                result.Add(currentLine);
            }

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Trims each line and drops a stray non-Chinese, non-punctuation character sitting next to
        /// Chinese text at either end. Blank lines are kept as empty lines.
        /// </summary>
        private string CleanEdgeNoise(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            var result = new System.Collections.Generic.List<string>();

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                
                // Blank lines are kept as empty entries so the paragraph layout survives.
                if (string.IsNullOrEmpty(trimmed))
                {
                    result.Add("");
                    continue;
                }

                // 移除开头的非中文字符（乱码）
                while (trimmed.Length > 1)
                {
                    // After one removal the new first character is Chinese, so the loop ends. At
                    // most one character is removed from each end: "a中文b" becomes "中文", but "ab中文"
                    // is unchanged.
                    char first = trimmed[0];
                    bool isFirstChinese = first >= '\u4e00' && first <= '\u9fff';
                    bool isSecondChinese = trimmed.Length > 1 && trimmed[1] >= '\u4e00' && trimmed[1] <= '\u9fff';
                    
                    // Digits count as noise here, so "3个苹果" loses its "3"; characters that
                    // char.IsPunctuation accepts are never removed.
                    if (!isFirstChinese && isSecondChinese && !char.IsPunctuation(first))
                    {
                        trimmed = trimmed.Substring(1);
                    }
                    else
                    {
                        break;
                    }
                }

                // 移除结尾的非中文字符（乱码）
                while (trimmed.Length > 1)
                {
                    char last = trimmed[trimmed.Length - 1];
                    bool isLastChinese = last >= '\u4e00' && last <= '\u9fff';
                    bool isPrevChinese = trimmed.Length > 1 && trimmed[trimmed.Length - 2] >= '\u4e00' && trimmed[trimmed.Length - 2] <= '\u9fff';
                    
                    // Mirrors the start rule: the last character goes only if the one before it is
                    // Chinese and it is neither Chinese nor punctuation.
                    if (!isLastChinese && isPrevChinese && !char.IsPunctuation(last))
                    {
                        trimmed = trimmed.Substring(0, trimmed.Length - 1);
                    }
                    else
                    {
                        break;
                    }
                }

                // Each surviving line is at least one character long, so non-blank lines reach
                // here in their shortened form.
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    result.Add(trimmed);
                }
            }

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Inserts a single space wherever a Chinese character touches an ASCII letter or digit, in
        /// either order. Existing spaces are left alone, so no doubled spaces are added.
        /// </summary>
        private string AddChineseEnglishSpace(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // 在中文和英文/数字之间添加空格
            text = Regex.Replace(text, @"([\u4e00-\u9fff])([a-zA-Z0-9])", "$1 $2");
            // Two passes are needed because Regex.Replace does not overlap matches. Trace "a中b":
            // the first pass gives "a中 b", the second gives "a 中 b".
            text = Regex.Replace(text, @"([a-zA-Z0-9])([\u4e00-\u9fff])", "$1 $2");

            return text;
        }

        /// <summary>
        /// Maps full-width digits and Latin letters to ASCII by subtracting the fixed offset
        /// between the two blocks. It also maps four full-width punctuation marks, and "，" and "！"
        /// become ASCII even if FixPunctuation produced them earlier.
        /// </summary>
        private string FullWidthToHalfWidth(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // 全角数字、字母及常用标点转半角
            char[] chars = text.ToCharArray();

            // Working on a char array changes characters in place and keeps the text's length and
            // every other character unchanged.
            for (int i = 0; i < chars.Length; i++)
            {
                // 全角数字转半角: ０(65296)–９(65305) -> 0-9
                if (chars[i] >= 65296 && chars[i] <= 65305)
                    chars[i] = (char)(chars[i] - 65248);
                // 全角大写英文字母转半角: Ａ(65313)–Ｚ(65338) -> A-Z
                else if (chars[i] >= 65313 && chars[i] <= 65338)
                    chars[i] = (char)(chars[i] - 65248);
                // 全角小写英文字母转半角: ａ(65345)–ｚ(65370) -> a-z
                else if (chars[i] >= 65345 && chars[i] <= 65370)
                    chars[i] = (char)(chars[i] - 65248);
                // 全角逗号 ，(65292) -> ,
                else if (chars[i] == 65292)
                    chars[i] = ',';
                // 全角句号 ．(65294) -> .
                else if (chars[i] == 65294)
                    chars[i] = '.';
                // 全角感叹号 ！(65281) -> !
                else if (chars[i] == 65281)
                    chars[i] = '!';
                // 全角问号 ？(65311) -> ?
                else if (chars[i] == 65311)
                    chars[i] = '?';
            }

            // The ideographic full stop "。" is not in the map, only the full-width period, so
            // Chinese sentence endings survive.
            return new string(chars);
        }

        /// <summary>
        /// Shrinks runs of repeated punctuation, first same-mark runs, then mixed comma and period
        /// runs. It runs last in the chain, so it sees every earlier conversion.
        /// </summary>
        private string CleanRepeatedPunctuation(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // 清理重复标点
            text = Regex.Replace(text, @"\.{3,}|。。{2,}", "…");
            // The first pattern turns three or more ASCII periods, or three or more "。", into one
            // ellipsis character; "..." becomes "…".
            text = Regex.Replace(text, @"！{2,}", "！");
            text = Regex.Replace(text, @"!{2,}", "!");
            text = Regex.Replace(text, @"？{2,}", "？");
            text = Regex.Replace(text, @"\?{2,}", "?");
            text = Regex.Replace(text, @"，{2,}", "，");
            // Three or more dashes shrink to two, keeping the doubled dash used in Chinese text.
            text = Regex.Replace(text, @"—{3,}", "——");
            
            // 清理连续的不同标点
            text = Regex.Replace(text, @"[，,]{2,}", "，");
            // Shorter runs fall through to these mixed rules: ".." becomes "。" and ",," becomes
            // "，". Commas that FullWidthToHalfWidth made ASCII can therefore turn full-width again
            // here.
            text = Regex.Replace(text, @"[。\.]{2,}", "。");

            return text;
        }

        /// <summary>
        /// Sends the dialog's starting text to subscribers and shows it in the lower box. The
        /// checkboxes stay as they are, so the box no longer reflects them until the next toggle.
        /// </summary>
        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            UndoOptimization?.Invoke(this, _initialText);
            // Only the lower box is reset; the upper box and _initialText already hold the
            // starting text.
            txtOptimizedText.Text = _initialText;
            btnUndo.IsEnabled = false;
        }

        /// <summary>
        /// Lets the owner enable Undo from outside, for example after applying the text by other
        /// means. The null check covers calls made before the constructor has created the button.
        /// </summary>
        public void EnableUndoButton()
        {
            if (btnUndo != null)
            {
                btnUndo.IsEnabled = true;
            }
        }

        /// <summary>
        /// Publishes the lower box's text exactly as shown and enables Undo so the user can revert
        /// what was just applied.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            OptimizationCompleted?.Invoke(this, txtOptimizedText.Text);
            if (btnUndo != null)
                btnUndo.IsEnabled = true;
        }

        /// <summary>
        /// Closes without raising any event, so nothing already applied is reverted.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // ---- UI 辅助方法 ----

        private static Border CreateCard(FrameworkElement child, Thickness? margin, SolidColorBrush cardBg, SolidColorBrush borderColor)
        {
            // Wraps the child in a white rounded card with a thin border and a faint shadow; a
            // null margin means no outer spacing.
            var border = new Border
            {
                Background = cardBg,
                CornerRadius = new CornerRadius(12),
                BorderBrush = borderColor,
                BorderThickness = new Thickness(1),
                Margin = margin ?? new Thickness(0),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 2,
                    Color = Colors.Black,
                    Opacity = 0.08
                }
            };
            // A Border holds a single child, so callers pass a panel when the card needs several
            // elements.
            border.Child = child;
            return border;
        }

        /// <summary>
        /// Every checkbox starts unchecked, which is what makes the first recompute in the
        /// constructor return the original text unchanged.
        /// </summary>
        private static CheckBox CreateStyledCheckBox(string text, FontFamily font, SolidColorBrush textPrimary)
        {
            return new CheckBox
            {
                Content = text,
                IsChecked = false,
                Margin = new Thickness(0, 0, 0, 10),
                FontFamily = font,
                FontSize = 13,
                Foreground = textPrimary
            };
        }
    }
}

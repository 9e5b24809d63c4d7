/*
 * Settings dialog that edits a shared AppConfig instance in place. The constructor fills the
 * controls from the config through LoadData. On Save, SaveData copies control values back, the
 * config is written to appsettings.json, and the new font sizes are pushed to the main window and
 * every open chat window. Cancel closes the dialog without calling SaveData, so the config object
 * is left untouched.
 */
using System;
using System.Globalization;
using System.Windows;
using CSharpMedic.Models;

namespace CSharpMedic
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Caller-owned config; SaveData mutates this same object, so the caller sees the edits
        /// even before the file is written.
        /// </summary>
        private AppConfig _config;

        public SettingsWindow(AppConfig config)
        {
            InitializeComponent();
            _config = config;

            // Only sets the owner when the application already has a main window.
            if (Application.Current.MainWindow is not null)
                this.Owner = Application.Current.MainWindow;
            
            LoadData();
        }

        private void LoadData()
        {
            UrlTextBox.Text = _config.LmStudio.Url;
            ModelTextBox.Text = _config.LmStudio.Model;
            // Numbers are shown with current-culture formatting; SaveData parses them back with
            // int.TryParse.
            MaxIterTextBox.Text = _config.Healing.MaxIterations.ToString();
            TimeoutTextBox.Text = _config.Healing.AiTimeoutSeconds.ToString();
            RetriesTextBox.Text = _config.Healing.MaxRetries.ToString();
            VerboseCheckBox.IsChecked = _config.Healing.Verbose;
            DryRunCheckBox.IsChecked = _config.Output.DryRun;
            OptimizeCheckBox.IsChecked = _config.Optimizer.Enabled;

            // Font sizes are formatted with the invariant culture, so 12.5 becomes "12.5" and only
            // matches an item whose text uses a dot.
            SelectComboItemByText(ChatFontSizeCombo,
                _config.Ui.ChatFontSize.ToString(CultureInfo.InvariantCulture));
            SelectComboItemByText(EditorFontSizeCombo,
                _config.Ui.EditorFontSize.ToString(CultureInfo.InvariantCulture));

            // Выбор версии языка
            switch (_config.Healing.LanguageVersion)
            {
                case "CSharp7": LangVersionCombo.SelectedIndex = 0; break;
                case "CSharp8": LangVersionCombo.SelectedIndex = 1; break;
                case "CSharp9": LangVersionCombo.SelectedIndex = 2; break;
                case "CSharp10": LangVersionCombo.SelectedIndex = 3; break;
                case "CSharp11": LangVersionCombo.SelectedIndex = 4; break;
                // Any other stored value, including null, selects the sixth item. The index order
                // must match the combo's item order, because SaveData stores the selected item's
                // text.
                default: LangVersionCombo.SelectedIndex = 5; break;
            }
        }

        private void SaveData()
        {
            _config.LmStudio.Url = UrlTextBox.Text;
            _config.LmStudio.Model = ModelTextBox.Text;
            // Unparsable or empty input falls back to a default, e.g. "abc" gives 50 iterations;
            // negative numbers parse and are kept.
            _config.Healing.MaxIterations = int.TryParse(MaxIterTextBox.Text, out var maxIterations) ? maxIterations : 50;
            _config.Healing.AiTimeoutSeconds = int.TryParse(TimeoutTextBox.Text, out var timeout) ? timeout : 120;
            _config.Healing.MaxRetries = int.TryParse(RetriesTextBox.Text, out var retries) ? retries : 5;
            _config.Healing.Verbose = VerboseCheckBox.IsChecked ?? false;
            _config.Output.DryRun = DryRunCheckBox.IsChecked ?? false;
            // Unlike the other check boxes, an indeterminate state counts as enabled.
            _config.Optimizer.Enabled = OptimizeCheckBox.IsChecked ?? true;

            if (ChatFontSizeCombo.SelectedItem is System.Windows.Controls.ComboBoxItem selectedChat)
            {
                // Replacing the comma lets "12,5" parse as 12.5 under the invariant culture; if
                // parsing fails the old size stays.
                string val = selectedChat.Content.ToString()!.Replace(',', '.');
                if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double chatVal))
                    _config.Ui.ChatFontSize = chatVal;
            }

            if (EditorFontSizeCombo.SelectedItem is System.Windows.Controls.ComboBoxItem selectedEditor)
            {
                string val = selectedEditor.Content.ToString()!.Replace(',', '.');
                if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double editorVal))
                    _config.Ui.EditorFontSize = editorVal;
            }

            if (LangVersionCombo.SelectedItem is System.Windows.Controls.ComboBoxItem selectedVer)
                _config.Healing.LanguageVersion = selectedVer.Content.ToString() ?? "Latest";
        }

        private void SelectComboItemByText(System.Windows.Controls.ComboBox combo, string text)
        {
            foreach (System.Windows.Controls.ComboBoxItem item in combo.Items)
            {
                if (item.Content?.ToString() == text)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // With no text match, index 1 (the second item) is chosen rather than the first.
            if (combo.Items.Count > 0) combo.SelectedIndex = 1;
        }

        /// <summary>
        /// Немедленно применяет шрифты к контролам главного окна и всех открытых окон чата.
        /// Вызывается на UI-потоке.
        /// </summary>
        private void ApplyFontsImmediately()
        {
            // Reads the values SaveData has just written, so this must run after SaveData.
            double editorFont = _config.Ui.EditorFontSize;
            double chatFont = _config.Ui.ChatFontSize;

            // 1. Главное окно
            var main = Application.Current.MainWindow as MainWindow;
            if (main is not null)
            {
                // Invoke runs the change on the window's UI thread and waits for it to finish.
                main.Dispatcher.Invoke(() =>
                {
                    main.InputEditor.FontSize = editorFont;
                    main.OutputEditor.FontSize = editorFont;
                    main.LogListBox.FontSize = editorFont;
                });
            }

            // 2. Все открытые окна чата
            foreach (Window window in Application.Current.Windows)
            {
                if (window is ChatWindow chat)
                {
                    chat.Dispatcher.Invoke(() =>
                    {
                        chat.ChatListBox.FontSize = chatFont;
                        chat.ChatInputBox.FontSize = chatFont;

                        // Плейсхолдер и статус-лейбл
                        var placeholder = chat.FindName("PlaceholderText") as System.Windows.Controls.TextBlock;
                        if (placeholder is not null) placeholder.FontSize = chatFont;

                        var statusLabel = chat.FindName("OnlineStatusText") as System.Windows.Controls.TextBlock;
                        // Keeps the status label two points smaller but never below 10: chat size
                        // 14 gives 12, chat size 11 gives 10.
                        if (statusLabel is not null) statusLabel.FontSize = Math.Max(10, chatFont - 2);
                    });
                }
            }
        }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets a press on the header drag the window.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveData();
            // The config is written before fonts are applied and before the dialog closes; setting
            // DialogResult closes a dialog shown with ShowDialog.
            await _config.SaveAsync("appsettings.json");

            ApplyFontsImmediately();

            DialogResult = true;
        }

        /// <summary>
        /// Closes without SaveData, so any values typed into the controls are discarded.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) =>
            DialogResult = false;
    }
}

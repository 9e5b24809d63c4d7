/*
 * Chat window that sends free-form questions to the model server and lists each question with its
 * answer. The constructor builds its own AiHelper from the same options the main window uses, with
 * the RAG engine it is handed, and restores the saved geometry. After loading and after each
 * answer it probes the server to refresh the status line. On closing it writes the geometry into
 * the shared config, saves it and disposes the helper.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using CSharpMedic.Models;
using CSharpMedic.Services;

namespace CSharpMedic
{
    public partial class ChatWindow : Window
    {
        private const string ConfigPath = "appsettings.json";
        /// <summary>
        /// Shared by every chat window and separate from the AI client, so the online probe gives
        /// up after five seconds instead of waiting out the AI timeout.
        /// </summary>
        private static readonly HttpClient StatusClient = new() { Timeout = TimeSpan.FromSeconds(5) };
        private readonly AppConfig _config;
        private readonly string _baseUrl;
        private readonly AiHelper _ai;

        public ChatWindow(AppConfig config, RagEngine? ragEngine)
        {
            InitializeComponent();
            _config = config;

            var options = MainWindow.CreateOptions(config);
            _baseUrl = options.BaseUrl;
            _ai = new AiHelper(options.ApiUrl, options.ModelName, options.AiTimeoutSeconds, options.MaxRetries,
                               options.Verbose, options.ContextLength, ragEngine);

            var state = config.Windows.ChatWindow;
            Width = state.Width;
            Height = state.Height;
            Left = state.Left;
            Top = state.Top;

            double chatFont = config.Ui.ChatFontSize;
            ChatListBox.FontSize = chatFont;
            ChatInputBox.FontSize = chatFont;
            PlaceholderText.FontSize = chatFont;
            // The status line is two points smaller than the chat text but never under 10: a chat
            // size of 16 gives 14, and 11 gives 10.
            OnlineStatusText.FontSize = Math.Max(10, chatFont - 2);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e) => await CheckOnlineAsync();

        /// <summary>
        /// Сервер в сети, если отвечает на GET /v1/models.
        /// </summary>
        private async Task CheckOnlineAsync()
        {
            bool online;
            try
            {
                using var response = await StatusClient.GetAsync(_baseUrl + "/v1/models");
                online = response.IsSuccessStatusCode;
            }
            catch
            {
                online = false;
            }
            OnlineStatusText.Text = online ? "🟢 LM Studio в сети" : "🔴 LM Studio не отвечает";
        }

        private void ChatInputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            SendButton_Click(sender, e);
        }

        private void ChatInputBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
            PlaceholderText.Visibility = ChatInputBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            var question = ChatInputBox.Text.Trim();
            if (question.Length == 0) return;

            ChatListBox.Items.Add("Вы: " + question);
            ChatInputBox.Clear();

            string answer;
            try
            {
                answer = await _ai.AskAsync(question, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A failure that is left after the helper's retries is shown as the answer line,
                // so it never escapes this async void handler.
                answer = "❌ " + ex.Message;
            }
            ChatListBox.Items.Add("AI: " + answer);
            ChatListBox.ScrollIntoView(ChatListBox.Items[^1]);
            await CheckOnlineAsync();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var state = _config.Windows.ChatWindow;
            state.Width = Width;
            state.Height = Height;
            state.Left = Left;
            state.Top = Top;
            // The main window holds the same AppConfig object, so this save also carries the main
            // window's geometry. The save runs on the thread pool, so blocking here cannot
            // deadlock on a continuation queued to the UI thread.
            Task.Run(() => _config.SaveAsync(ConfigPath)).GetAwaiter().GetResult();
            // This disposes only the helper's HttpClient; the RAG engine stays with the main
            // window, which disposes it.
            _ai.Dispose();
        }
    }
}

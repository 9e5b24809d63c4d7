/*
 * Main window that turns the input editor's code into healed code, shows the healer's log and
 * opens the chat and settings windows. The constructor loads the config synchronously, applies the
 * stored geometry and font size, and subscribes to the static UILog event. Each Heal click
 * rebuilds the options, loads the RAG engine once and caches it, and runs a new CodeHealer on the
 * thread pool under a cancellation source that Stop and closing can cancel. On closing it
 * unsubscribes from the log, saves the config and disposes the cached engine.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CSharpMedic.Infrastructure;
using CSharpMedic.Models;
using CSharpMedic.Services;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpMedic
{
    public partial class MainWindow : Window
    {
        private const string ConfigPath = "appsettings.json";
        private readonly AppConfig _config;
        private RagEngine? _ragEngine;
        private CancellationTokenSource? _healCts;

        public MainWindow()
        {
            InitializeComponent();
            // Off the UI thread, so that waiting here cannot block the load's own continuation.
            _config = Task.Run(() => AppConfig.LoadAsync(ConfigPath)).GetAwaiter().GetResult();
            var state = _config.Windows.MainWindow;
            Width = state.Width;
            Height = state.Height;
            Left = state.Left;
            Top = state.Top;
            InputEditor.FontSize = _config.Ui.EditorFontSize;
            OutputEditor.FontSize = _config.Ui.EditorFontSize;
            LogListBox.FontSize = _config.Ui.EditorFontSize;
            // UILog is static, so this subscription keeps the window referenced until
            // Window_Closing removes it.
            UILog.MessageLogged += OnLogMessage;
        }

        /// <summary>
        /// Настройки исправления из конфигурации; неизвестная версия языка даёт Latest.
        /// </summary>
        public static HealerOptions CreateOptions(AppConfig config) => new(
            ApiUrl: config.LmStudio.Url,
            ModelName: config.LmStudio.Model,
            MaxIterations: config.Healing.MaxIterations,
            LangVersion: Enum.TryParse(config.Healing.LanguageVersion, out LanguageVersion version) ? version : LanguageVersion.Latest,
            AiTimeoutSeconds: config.Healing.AiTimeoutSeconds,
            MaxRetries: config.Healing.MaxRetries,
            Verbose: config.Healing.Verbose,
            OutputFile: config.Output.File,
            DryRun: config.Output.DryRun,
            Optimize: config.Optimizer.Enabled,
            ContextLength: config.LmStudio.ContextLength);

        /// <summary>
        /// Iteration, AIStatus, AITime and Info lines all fall through to black; the item is built
        /// inside the dispatcher callback, on the UI thread.
        /// </summary>
        private void OnLogMessage(string message, UILogKind kind)
        {
            // The healer logs from a worker thread.
            Dispatcher.InvokeAsync(() =>
            {
                var item = new ListBoxItem
                {
                    Content = message,
                    Foreground = kind switch
                    {
                        UILogKind.DiffAdded => Brushes.Green,
                        UILogKind.DiffRemoved => Brushes.Red,
                        UILogKind.Warning => Brushes.DarkOrange,
                        _ => Brushes.Black
                    }
                };
                LogListBox.Items.Add(item);
                LogListBox.ScrollIntoView(item);
            });
        }

        /// <summary>
        /// RAG-движок из настроек Rag, загруженный при первом использовании; null, если RAG выключен,
        /// папки документов нет или загрузка не удалась.
        /// </summary>
        private async Task<RagEngine?> GetRagEngineAsync(HealerOptions options)
        {
            var rag = _config.Rag;
            // The flag and the folder are checked before the cache, so turning RAG off takes
            // effect on the next heal even after an engine is loaded; the cached engine is then
            // kept, not disposed.
            if (!rag.Enabled || !Directory.Exists(rag.DocumentsPath)) return null;
            if (_ragEngine != null) return _ragEngine;

            RagEngine? engine = null;
            try
            {
                engine = new RagEngine(rag.DocumentsPath, options.BaseUrl, rag.EmbeddingModel,
                    cachePath: rag.CachePath, chunkSize: rag.ChunkSize, chunkOverlap: rag.ChunkOverlap,
                    minChunkLength: rag.MinChunkLength, batchSize: rag.BatchSize,
                    relevanceThreshold: rag.RelevanceThreshold, maxContextTokens: rag.MaxContextTokens,
                    maxRetries: rag.MaxRetries, logger: UILog.Info);
                // Reading and embedding the documents runs on the thread pool, so the UI stays
                // responsive meanwhile.
                await Task.Run(() => engine.LoadDocumentsAsync());
                _ragEngine = engine;
            }
            catch (Exception ex)
            {
                // After a failure _ragEngine stays null, so the next heal tries the load again;
                // the partly built engine is disposed here.
                UILog.Warning("⚠️ RAG не загружен, продолжаю без него: " + ex.Message);
                engine?.Dispose();
            }
            return _ragEngine;
        }

        private async void HealButton_Click(object sender, RoutedEventArgs e)
        {
            // The options are rebuilt from the config on every click, so settings changed since
            // the last heal apply to this one.
            var options = CreateOptions(_config);
            // The editor is read here on the UI thread, because the worker below must not touch
            // controls.
            var code = InputEditor.Text;
            // The local copy lets finally dispose this click's source after the field has been
            // cleared.
            var cts = _healCts = new CancellationTokenSource();
            HealButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            try
            {
                var rag = await GetRagEngineAsync(options);
                var result = await Task.Run(async () =>
                {
                    // Each run gets a fresh healer, created and disposed on the worker thread; the
                    // RAG engine it receives is shared and outlives it.
                    using var healer = new CodeHealer(options, rag);
                    return await healer.HealAsync(code, cts.Token);
                });
                // A null result leaves the output as it was; the healer has logged why.
                if (result != null)
                {
                    OutputEditor.Text = result;
                    if (!string.IsNullOrEmpty(options.OutputFile))
                        await File.WriteAllTextAsync(options.OutputFile, result);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when Stop or closing the window cancels the token.
                UILog.Warning("⏹ Исправление остановлено.");
            }
            catch (Exception ex)
            {
                UILog.Warning("❌ " + ex.Message);
            }
            finally
            {
                // The field is cleared before the source is disposed, so a later Stop click finds
                // null rather than a disposed source.
                _healCts = null;
                cts.Dispose();
                HealButton.IsEnabled = true;
                StopButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Does nothing when no heal is running, because the field is null then.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e) => _healCts?.Cancel();

        /// <summary>
        /// The chat gets the engine as loaded so far, which is null until a heal has loaded RAG; as
        /// an owned window it closes with this one.
        /// </summary>
        private void ChatButton_Click(object sender, RoutedEventArgs e) =>
            new ChatWindow(_config, _ragEngine) { Owner = this }.Show();

        private void SettingsButton_Click(object sender, RoutedEventArgs e) =>
            new SettingsWindow(_config).ShowDialog();

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _healCts?.Cancel();
            // Unsubscribing releases this window from the static UILog event.
            UILog.MessageLogged -= OnLogMessage;
            var state = _config.Windows.MainWindow;
            state.Width = Width;
            state.Height = Height;
            state.Left = Left;
            state.Top = Top;
            Task.Run(() => _config.SaveAsync(ConfigPath)).GetAwaiter().GetResult();
            _ragEngine?.Dispose();
        }
    }
}

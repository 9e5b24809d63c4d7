namespace CSharpMedic.Models;

using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Конфигурация приложения
/// </summary>
public class AppConfig
{
    /// <summary>
    /// Загружает конфигурацию из JSON файла
    /// </summary>
    /// <param name="path">Путь к файлу конфигурации</param>
    /// <returns>Конфигурация приложения</returns>
    public static async Task<AppConfig> LoadAsync(string path = "appsettings.json")
    {
        // A missing file is not an error: defaults are returned and nothing is written until
        // SaveAsync is called.
        if (!File.Exists(path)) return new AppConfig();
        try
        {
            string json = await File.ReadAllTextAsync(path);
            // Deserialize returns null for the JSON literal "null", so the fallback keeps the
            // result non-null.
            return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
        }
        catch { return new AppConfig(); }
    }

    /// <summary>
    /// Сохраняет конфигурацию в JSON файл
    /// </summary>
    /// <param name="path">Путь к файлу конфигурации</param>
    public async Task SaveAsync(string path = "appsettings.json")
    {
        // Properties are written with default JsonSerializerOptions naming, so saved keys keep
        // their PascalCase names and LoadAsync reads them back with the same defaults.
        string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        // The file is overwritten in place; a failure here propagates to the caller, unlike
        // LoadAsync.
        await File.WriteAllTextAsync(path, json);
    }

    /// <summary>
    /// Настройки LM Studio
    /// </summary>
    public LmStudioConfig LmStudio { get; set; } = new();

    /// <summary>
    /// Настройки самовосстановления
    /// </summary>
    public HealingConfig Healing { get; set; } = new();

    /// <summary>
    /// Настройки вывода
    /// </summary>
    public OutputConfig Output { get; set; } = new();

    /// <summary>
    /// Настройки оптимизации
    /// </summary>
    public OptimizerConfig Optimizer { get; set; } = new();

    /// <summary>
    /// Настройки интерфейса пользователя
    /// </summary>
    public UiConfig Ui { get; set; } = new();

    /// <summary>
    /// Настройки окон
    /// </summary>
    public WindowsConfig Windows { get; set; } = new();

    /// <summary>
    /// Настройки RAG-движка (контекст из .md документов)
    /// </summary>
    public RagConfig Rag { get; set; } = new();

    /// <summary>
    /// Конфигурация LM Studio
    /// </summary>
    public class LmStudioConfig
    {
        /// <summary>
        /// Default endpoint is the local OpenAI-compatible chat completions route on port 1234.
        /// </summary>
        public string Url { get; set; } = "http://localhost:1234/v1/chat/completions";
        public string Model { get; set; } = "gpt-oss-20b";
        /// <summary>
        /// ContextLength and the token limits below default to the same 8192 value used for the AI
        /// client.
        /// </summary>
        public int ContextLength { get; set; } = 8192;
        public int GpuOffload { get; set; } = 0;
        public bool AutoLoadModel { get; set; } = true;
    }

    /// <summary>
    /// Конфигурация самовосстановления
    /// </summary>
    public class HealingConfig
    {
        public int MaxIterations { get; set; } = 50;
        /// <summary>
        /// Stored as text and parsed elsewhere into a language version; "Latest" is the default.
        /// </summary>
        public string LanguageVersion { get; set; } = "Latest";
        public int AiTimeoutSeconds { get; set; } = 120;
        public int MaxRetries { get; set; } = 5;
        public bool Verbose { get; set; } = false;
    }

    /// <summary>
    /// Конфигурация вывода
    /// </summary>
    public class OutputConfig
    {
        /// <summary>
        /// Null means no output file is set.
        /// </summary>
        public string? File { get; set; } = null;
        public bool DryRun { get; set; } = false;
    }

    /// <summary>
    /// Конфигурация оптимизации
    /// </summary>
    public class OptimizerConfig
    {
        public bool Enabled { get; set; } = true;
        public int MaxAttempts { get; set; } = 3;
        /// <summary>
        /// TimeoutSeconds is in seconds, like AiTimeoutSeconds; the optimizer itself receives
        /// whichever timeout its caller passes.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 60;
        public int MaxTokens { get; set; } = 8192;
    }

    /// <summary>
    /// Конфигурация пользовательского интерфейса
    /// </summary>
    public class UiConfig
    {
        /// <summary>
        /// Размер шрифта в окне чата (по умолчанию 14).
        /// </summary>
        public double ChatFontSize { get; set; } = 14;

        /// <summary>
        /// Размер шрифта в редакторах кода (по умолчанию 13).
        /// </summary>
        public double EditorFontSize { get; set; } = 13;
    }

    /// <summary>
    /// Конфигурация RAG-движка (извлечение контекста из .md документов)
    /// </summary>
    public class RagConfig
    {
        /// <summary>Включить RAG-обогащение запросов.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Путь к папке с .md документами.</summary>
        public string DocumentsPath { get; set; } = "Instructions";

        /// <summary>Имя файла модели эмбеддингов в папке models/.</summary>
        public string EmbeddingModel { get; set; } = "nomic-embed-text-v1.5.Q8_0.gguf";

        /// <summary>Путь к кэшу эмбеддингов.</summary>
        public string CachePath { get; set; } = "emb_cache";

        /// <summary>Максимальный размер чанка (символов).</summary>
        public int ChunkSize { get; set; } = 500;

        /// <summary>Перекрытие между чанками (символов).</summary>
        public int ChunkOverlap { get; set; } = 50;

        /// <summary>Минимальная длина чанка (символов).</summary>
        public int MinChunkLength { get; set; } = 30;

        /// <summary>Размер батча для эмбеддингов.</summary>
        public int BatchSize { get; set; } = 10;

        /// <summary>Порог релевантности (0.0–1.0).</summary>
        public float RelevanceThreshold { get; set; } = 0.35f;

        /// <summary>Максимальный размер контекста в токенах.</summary>
        public int MaxContextTokens { get; set; } = 750;

        /// <summary>Максимальное количество попыток при ошибке контекста.</summary>
        public int MaxRetries { get; set; } = 2;
    }
}

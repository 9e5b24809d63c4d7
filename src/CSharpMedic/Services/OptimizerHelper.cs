namespace CSharpMedic.Services;

using CSharpMedic.Infrastructure;
using CSharpMedic.Models;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Класс для оптимизации кода с использованием ИИ и проверки компиляции
/// </summary>
public class OptimizerHelper : IDisposable
{
    private readonly AiHelper _ai;
    private readonly CompilationHelper _compiler;
    private readonly bool _verbose;
    private bool _disposed;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="OptimizerHelper"/>
    /// </summary>
    /// <param name="apiUrl">URL API ИИ</param>
    /// <param name="model">Модель ИИ</param>
    /// <param name="timeoutSeconds">Таймаут запроса в секундах</param>
    /// <param name="maxRetries">Максимальное количество повторных попыток</param>
    /// <param name="langVersion">Версия языка C#</param>
    /// <param name="verbose">Флаг подробного вывода</param>
    /// <param name="ragEngine">Опциональный RAG-движок для контекста из документов</param>
    public OptimizerHelper(string apiUrl, string model, int timeoutSeconds, int maxRetries, LanguageVersion langVersion, bool verbose, RagEngine? ragEngine = null)
    {
        // The AI client is built with a fixed 8192 token limit, so OptimizerConfig.MaxTokens does
        // not reach it through this constructor.
        _ai = new AiHelper(apiUrl, model, timeoutSeconds, maxRetries, verbose, 8192, ragEngine: ragEngine);
        _compiler = new CompilationHelper(langVersion, verbose);
        _verbose = verbose;
    }

    /// <summary>
    /// Оптимизирует код: улучшает читаемость, производительность, удаляет ошибки
    /// </summary>
    /// <param name="code">Исходный код</param>
    /// <param name="isTopLevel">Является ли код Top-Level (без класса Program)</param>
    /// <param name="isFragment">Является ли код фрагментом</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Оптимизированный код или исходный, если оптимизация не удалась</returns>
    public async Task<string> OptimizeAsync(string code, CancellationToken ct = default, bool isTopLevel = false, bool isFragment = false)
    {
        var stopwatch = Stopwatch.StartNew();
        
        // RAG-обогащённая оптимизация; a request that fails, not cancelled by the caller, gives
        // the input back, so the healed code it was given is not lost.
        string optimized;
        try { optimized = await _ai.OptimizeWithRagAsync(code, isTopLevel: isTopLevel, isFragment: isFragment, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            ConsoleHelper.WriteWarning("⚠️ Оптимизация не удалась: " + ex.Message);
            return code;
        }

        // An empty or whitespace-only reply counts as a failed attempt, and the caller gets the
        // input back unchanged rather than an empty document.
        if (string.IsNullOrWhiteSpace(optimized))
        {
            if (_verbose) ConsoleHelper.WriteWarning("⚠️ AI не вернул код. Возвращаю исходный.");
            return code;
        }

        // Проверка компиляции оптимизированного кода
        var diagnostics = _compiler.Compile(optimized).ToList();
        // Any diagnostic returned by the compiler rejects the whole suggestion, so the result of
        // this method always compiles as well as the input did or is the input itself.
        if (diagnostics.Any())
        {
            if (_verbose)
            {
                ConsoleHelper.WriteWarning($"⚠️ Оптимизированный код содержит ошибки ({diagnostics.Count}). Оставляем исходный.");
                // Only the first three diagnostics are printed to keep verbose output short; the
                // count above still reports all of them.
                foreach (var d in diagnostics.Take(3))
                    ConsoleHelper.WriteLine($"   {d.Id}: {d.GetMessage()}", ConsoleColor.Red);
            }
            return code;
        }

        // Проверка на идентичность
        if (optimized == code)
        {
            if (_verbose) ConsoleHelper.WriteLine("ℹ️ Оптимизация не внесла изменений.", ConsoleColor.Yellow);
            return code;
        }

        // The elapsed time is only reported on success; early returns skip it.
        stopwatch.Stop();
        if (_verbose) ConsoleHelper.WriteLine($"✅ Оптимизация завершена за {stopwatch.ElapsedMilliseconds} мс", ConsoleColor.Green);
        return optimized;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless; only the AI client is released because
        // it is the only owned disposable here.
        if (!_disposed)
        {
            _ai?.Dispose();
            _disposed = true;
        }
    }
}

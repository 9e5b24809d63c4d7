/*
 * Runs a compile-and-repair loop over C# source. CodeContext classifies and wraps the input, and
 * CompilationHelper compiles it. On errors, AiHelper is asked for a corrected version, which is
 * adapted back to the input's shape and compiled again. The loop ends on a clean compile, the
 * iteration limit, a dry run, an empty or repeated AI answer, cancellation or an exception.
 * Repeated error sets are counted by a hash of diagnostic ids and counts and escalate the AI
 * strategy, while hashes of AI answers catch loops. On success the result is unwrapped, kept in a
 * bounded history, optionally optimized, and diffed against the input.
 */
using CSharpMedic.Infrastructure;
using CSharpMedic.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CSharpMedic.Services
{
    /// <summary>
    /// Holds per-run state (_seenCodes, _errorRepeats) in unlocked instance fields, so concurrent
    /// HealAsync calls on one instance would share and clear each other's state.
    /// </summary>
    public class CodeHealer : IDisposable
    {
        private readonly HealerOptions _options;
        private readonly CompilationHelper _compiler;
        private readonly AiHelper _ai;
        /// <summary>
        /// Null unless HealerOptions.Optimize is set; the success path checks both the flag and
        /// this field before optimizing.
        /// </summary>
        private readonly OptimizerHelper? _optimizer;
        private readonly RagEngine? _ragEngine;
        /// <summary>
        /// Last ten successful results, oldest dropped first; every access is inside a lock on
        /// _historyLock.
        /// </summary>
        private readonly List<string> _history = new();
        private bool _disposed;
        /// <summary>
        /// Base64 SHA-256 hashes of every AI answer accepted in the current run, used to stop when
        /// the AI returns text it already produced.
        /// </summary>
        private readonly HashSet<string> _seenCodes = new();
        /// <summary>
        /// Maps an error-signature hash from ComputeErrorHash to how many iterations produced that
        /// same signature in the current run.
        /// </summary>
        private readonly Dictionary<string, int> _errorRepeats = new();
        private readonly object _historyLock = new();

        /// <summary>
        /// The optional RAG engine is handed to both the fix helper and the optimizer, so both draw
        /// on the same retrieval source.
        /// </summary>
        public CodeHealer(HealerOptions options, RagEngine? ragEngine = null)
        {
            _options = options;
            _compiler = new CompilationHelper(options.LangVersion, options.Verbose);
            _ragEngine = ragEngine;
            _ai = new AiHelper(options.ApiUrl, options.ModelName, options.AiTimeoutSeconds,
                               options.MaxRetries, options.Verbose, options.ContextLength, _ragEngine);
            if (options.Optimize)
                _optimizer = new OptimizerHelper(options.ApiUrl, options.ModelName, options.AiTimeoutSeconds,
                                                 options.MaxRetries, options.LangVersion, options.Verbose, _ragEngine);
        }

        /// <summary>
        /// Returns the repaired code, or null on every failure path: dry run, empty or repeated AI
        /// answer, failed adaptation, AI error, cancellation inside the AI call, or iteration
        /// limit.
        /// </summary>
        public async Task<string?> HealAsync(string initialCode, CancellationToken ct = default)
        {
            // Repeat counters and answer hashes are reset here, so loop detection only spans a
            // single call.
            _errorRepeats.Clear();
            _seenCodes.Clear();

            var context = CodeContext.Analyze(initialCode, _options.Verbose);
            var isFragment = context.Type == CodeType.Fragment;
            var isTopLevel = context.Type == CodeType.TopLevelStatements;
            UILog.Iteration($"\n🔍 Тип кода: {context.Type} ({context.DetectedKind})");

            // The loop compiles the wrapped form (a fragment sits inside a generated class), while
            // originalCode keeps the caller's text for the final diff.
            var workingCode = context.WrappedCode;
            var originalCode = initialCode;
            var totalStopwatch = Stopwatch.StartNew();
            // Counts retries after a duplicate AI answer; it is reset to zero whenever the
            // strategy escalates.
            var forcedAttempts = 0;

            for (var iteration = 0; iteration < _options.MaxIterations; iteration++)
            {
                // This check and the one after Compile sit outside the try block, so a
                // cancellation here propagates to the caller instead of returning null.
                ct.ThrowIfCancellationRequested();
                UILog.Iteration($"\n🔄 Итерация {iteration + 1}/{_options.MaxIterations}...");

                // Materialized because the diagnostics are enumerated several times: emptiness
                // check, printing, critical check, hashing and the AI request.
                var diagnostics = _compiler.Compile(workingCode).ToList();
                ct.ThrowIfCancellationRequested();

                if (!diagnostics.Any())
                {
                    PrintSuccess();
                    // For a fragment this strips the wrapper class again; for full or top-level
                    // code it only removes duplicate usings.
                    var finalCode = ExtractFinalCode(workingCode, context);

                    lock (_historyLock)
                    {
                        // Keeps the history bounded at ten entries by dropping the oldest before
                        // adding.
                        if (_history.Count >= 10)
                            _history.RemoveAt(0);
                        _history.Add(finalCode);
                    }

                    // The comparison baseline is taken before CleanTopLevelUsings runs, so it
                    // still contains any top-level using directives.
                    var originalForComparison = finalCode;
                    finalCode = CleanTopLevelUsings(finalCode, context);

                    if (_options.Optimize && _optimizer != null)
                    {
                        ConsoleHelper.WriteLine("✨ Запуск оптимизации...", ConsoleColor.Magenta);
                        var optimized = await _optimizer.OptimizeAsync(finalCode, ct, isTopLevel, isFragment);

                        if (!string.IsNullOrWhiteSpace(optimized))
                        {
                            // Both sides drop leading and trailing blank lines and trailing
                            // spaces, so an optimizer answer differing only in that whitespace or
                            // in line endings counts as unchanged.
                            var normalizedOriginal = NormalizeForComparison(originalForComparison);
                            var normalizedOptimized = NormalizeForComparison(optimized);

                            if (normalizedOptimized != normalizedOriginal)
                            {
                                // The optimized text is compiled as returned, and is accepted only
                                // with no diagnostics at all; otherwise finalCode keeps the
                                // pre-optimization version.
                                var optDiagnostics = _compiler.Compile(optimized);
                                if (!optDiagnostics.Any())
                                {
                                    ConsoleHelper.WriteSuccess("✅ Оптимизация завершена, код улучшен.");
                                    finalCode = optimized;
                                }
                                else
                                {
                                    ConsoleHelper.WriteWarning("⚠️ Оптимизированный код содержит ошибки, оставлен исходный.");
                                    if (_options.Verbose)
                                        foreach (var d in optDiagnostics.Take(5))
                                            ConsoleHelper.WriteLine($"   {d.Id}: {d.GetMessage()}", ConsoleColor.Red);
                                }
                            }
                            else
                            {
                                ConsoleHelper.WriteWarning("ℹ️ Код не нуждается в оптимизации.");
                            }
                        }
                    }

                    totalStopwatch.Stop();
                    ConsoleHelper.WriteLine($"\n⏱️ Общее время обработки: {totalStopwatch.ElapsedMilliseconds} мс", ConsoleColor.Cyan);
                    // Diffs against the caller's unwrapped input, not the wrapped working code.
                    DiffHelper.ShowDiff(originalCode, finalCode);
                    return finalCode;
                }

                PrintErrors(diagnostics);

                // When CompilationHelper reports critical errors, using injection is tried first;
                // if it changes the code, the next iteration recompiles without an AI call and
                // without touching the repeat counters.
                if (CompilationHelper.HasCriticalErrors(diagnostics))
                {
                    ConsoleHelper.WriteWarning("⚠️ Обнаружены критические ошибки (отсутствие сборок). Пробую добавить недостающие using...");
                    var newCode = EnsureRequiredUsings(workingCode);
                    if (newCode != workingCode)
                    {
                        workingCode = newCode;
                        continue;
                    }
                }

                // Signature example: two CS0103 and one CS1002 give "CS0103:2|CS1002:1" before
                // hashing, so the same ids and counts match even when messages or positions
                // differ.
                var errorHash = ComputeErrorHash(diagnostics);
                if (!_errorRepeats.TryGetValue(errorHash, out int repeatCount))
                {
                    _errorRepeats[errorHash] = 1;
                    repeatCount = 1;
                }
                else
                {
                    repeatCount = ++_errorRepeats[errorHash];
                }

                bool useForcedStrategy = false;
                bool forceAlternative = false;
                bool forceRewrite = false;

                // Escalation by repeat count: first and second occurrences use the normal fix, the
                // third asks for an alternative approach, the fourth and later allow a full
                // rewrite.
                if (repeatCount >= 4)
                {
                    ConsoleHelper.WriteWarning("💥 Ошибки повторяются 4+ раз – разрешаю полную перезапись блока.");
                    useForcedStrategy = true;
                    forceRewrite = true;
                    forcedAttempts = 0;
                }
                else if (repeatCount >= 3)
                {
                    ConsoleHelper.WriteWarning("⚠️ Ошибки повторяются третий раз – меняю стратегию...");
                    useForcedStrategy = true;
                    forceAlternative = true;
                    forcedAttempts = 0;
                }

                // A dry run stops after the first failed compile, before any AI request, and
                // returns null.
                if (_options.DryRun)
                {
                    ConsoleHelper.WriteWarning("🧪 Dry run: AI запрос не отправляется");
                    return null;
                }

                try
                {
                    UILog.AIStatus("🤖 Отправляю в AI...");
                    var iterationStopwatch = Stopwatch.StartNew();

                    string newCode;
                    if (useForcedStrategy)
                    {
                        // The forced call passes both flags; at most one of forceAlternative and
                        // forceRewrite is true, as chosen by the repeat count above.
                        newCode = await _ai.FixCodeWithForcedStrategyAsync(
                            workingCode, diagnostics, isFragment, isTopLevel,
                            forceAlternative, forceRewrite, ct);
                    }
                    else
                    {
                        newCode = await _ai.FixCodeAsync(workingCode, diagnostics, isFragment, isTopLevel, ct);
                    }

                    iterationStopwatch.Stop();
                    UILog.AITime($"⏱️ AI ответ за {iterationStopwatch.ElapsedMilliseconds} мс");

                    if (string.IsNullOrWhiteSpace(newCode))
                    {
                        ConsoleHelper.WriteError("❌ AI вернул пустой ответ. Прерывание.");
                        return null;
                    }

                    // The hash covers the raw AI answer before using injection and adaptation, so
                    // identical answers match even if later steps would reshape them.
                    var codeHash = ComputeHash(newCode);
                    if (_seenCodes.Contains(codeHash))
                    {
                        // Up to two times, a duplicate answer from a normal request lifts the
                        // stored count to at least 2, e.g. 1 becomes 2 and the next iteration's
                        // increment reaches 3, triggering the alternative strategy. The continue
                        // recompiles the unchanged working code and uses up an iteration. A
                        // duplicate during a forced request, or after two retries, ends the run.
                        if (!useForcedStrategy && forcedAttempts < 2)
                        {
                            ConsoleHelper.WriteWarning("⚠️ Обнаружено повторение кода – пробую сменить стратегию...");
                            forcedAttempts++;
                            _errorRepeats[errorHash] = Math.Max(repeatCount, 2);
                            continue;
                        }
                        ConsoleHelper.WriteWarning("⚠️ Обнаружено повторение кода даже после смены стратегии. Прерывание цикла.");
                        return null;
                    }

                    // Recorded only after the duplicate check passes, so the first occurrence of
                    // an answer is always used.
                    _seenCodes.Add(codeHash);

                    newCode = EnsureRequiredUsings(newCode);
                    // Runs after hashing and using injection; it returns the text in the shape the
                    // compiler and ExtractFinalCode expect for this context.
                    newCode = AdaptCodeToContext(newCode, context);

                    if (string.IsNullOrWhiteSpace(newCode))
                    {
                        ConsoleHelper.WriteError("❌ Не удалось адаптировать код. Прерывание.");
                        return null;
                    }

                    workingCode = newCode;
                }
                catch (OperationCanceledException)
                {
                    ConsoleHelper.WriteError("❌ Операция отменена.");
                    return null;
                }
                catch (Exception ex)
                {
                    ConsoleHelper.WriteError("❌ Ошибка связи с AI: " + ex.Message);
                    return null;
                }
            }

            // Reached only when every iteration ended with errors and none of the early returns
            // fired.
            totalStopwatch.Stop();
            ConsoleHelper.WriteLine($"\n⏱️ Общее время обработки: {totalStopwatch.ElapsedMilliseconds} мс", ConsoleColor.Cyan);
            ConsoleHelper.WriteError("💥 Достигнут лимит итераций. Код не удалось исправить.");
            return null;
        }

        /// <summary>
        /// Splits on CRLF or LF, drops blank lines at both ends and trailing whitespace on each
        /// line, then rejoins with Environment.NewLine. Example: "\n  int x;  \r\n\n" becomes "
        /// int x;". Whitespace-only input is returned unchanged.
        /// </summary>
        private string NormalizeForComparison(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return code;

            var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            int start = 0;
            while (start < lines.Length && string.IsNullOrWhiteSpace(lines[start]))
                start++;
            int end = lines.Length - 1;
            while (end >= 0 && string.IsNullOrWhiteSpace(lines[end]))
                end--;

            if (start > end)
                return "";

            var strippedLines = new List<string>();
            for (int i = start; i <= end; i++)
                strippedLines.Add(lines[i].TrimEnd());

            return string.Join(Environment.NewLine, strippedLines);
        }

        /// <summary>
        /// Trims blank lines at both ends like NormalizeForComparison, and also collapses each run
        /// of blank lines into a single empty line. Trailing spaces on non-blank lines are kept.
        /// </summary>
        private string NormalizeCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return code;

            var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            int start = 0;
            while (start < lines.Length && string.IsNullOrWhiteSpace(lines[start]))
                start++;
            int end = lines.Length - 1;
            while (end >= 0 && string.IsNullOrWhiteSpace(lines[end]))
                end--;

            if (start > end)
                return "";

            var normalizedLines = new List<string>();
            bool previousEmpty = false;
            for (int i = start; i <= end; i++)
            {
                var line = lines[i];
                bool isEmpty = string.IsNullOrWhiteSpace(line);
                if (isEmpty)
                {
                    // The previousEmpty flag lets only the first blank line of a run through, e.g.
                    // "a", "", " ", "b" becomes "a", "", "b".
                    if (!previousEmpty)
                    {
                        normalizedLines.Add("");
                        previousEmpty = true;
                    }
                }
                else
                {
                    normalizedLines.Add(line);
                    previousEmpty = false;
                }
            }

            return string.Join(Environment.NewLine, normalizedLines);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes as Base64; the text is hashed exactly, so any whitespace
        /// difference yields a different hash.
        /// </summary>
        private string ComputeHash(string code)
        {
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(code);
            var hash = sha.ComputeHash(bytes);
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Sorting the "id:count" strings makes the signature independent of diagnostic order.
        /// </summary>
        private string ComputeErrorHash(List<Diagnostic> diagnostics)
        {
            var sorted = diagnostics
                .GroupBy(d => d.Id)
                .Select(g => $"{g.Key}:{g.Count()}")
                .OrderBy(x => x);
            var combined = string.Join("|", sorted);
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(combined);
            return Convert.ToBase64String(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// Entries in neededUsings use the form "using X;". Each one already present among the
        /// file's using names is skipped, the rest are appended. Any exception leaves the input
        /// unchanged.
        /// </summary>
        private string EnsureRequiredUsings(string code)
        {
            try
            {
                var tree = CSharpSyntaxTree.ParseText(code);
                var root = (CompilationUnitSyntax)tree.GetRoot();

                var neededUsings = new List<string>();
                if (!neededUsings.Any())
                    return code;

                var existingUsings = root.Usings.Select(u => u.Name?.ToString()).ToHashSet();
                var newUsings = new List<UsingDirectiveSyntax>();
                foreach (var nu in neededUsings)
                {
                    // Substring(6) drops "using " and TrimEnd removes the semicolon, e.g. "using
                    // System.Linq;" becomes "System.Linq".
                    var ns = nu.Substring(6).TrimEnd(';');
                    if (!existingUsings.Contains(ns))
                    {
                        newUsings.Add(SyntaxFactory.UsingDirective(SyntaxFactory.ParseName(ns))
                            .WithTrailingTrivia(SyntaxFactory.CarriageReturnLineFeed));
                    }
                }

                if (!newUsings.Any())
                    return code;

                var newRoot = root.AddUsings(newUsings.ToArray());
                // NormalizeWhitespace reformats the whole file with four-space indents and CRLF,
                // so the layout changes whenever a using is added.
                return newRoot.NormalizeWhitespace("    ", "\r\n").ToFullString();
            }
            catch (Exception ex)
            {
                if (_options.Verbose)
                    ConsoleHelper.WriteWarning("⚠️ Не удалось добавить using'и: " + ex.Message);
                return code;
            }
        }

        /// <summary>
        /// Only for top-level-statement code: removes every using directive and reformats the rest.
        /// Other code types, inputs without usings and parse failures come back unchanged.
        /// </summary>
        private string CleanTopLevelUsings(string code, CodeContext context)
        {
            if (context.Type != CodeType.TopLevelStatements)
                return code;
            try
            {
                var tree = CSharpSyntaxTree.ParseText(code);
                var root = (CompilationUnitSyntax)tree.GetRoot();
                var usings = root.Usings;
                if (!usings.Any())
                    return code;

                var newRoot = root.RemoveNodes(usings, SyntaxRemoveOptions.KeepNoTrivia);
                // RemoveNodes can return null, in which case the input is returned as is.
                return newRoot?.NormalizeWhitespace("    ", "\r\n").ToFullString() ?? code;
            }
            catch (Exception ex)
            {
                if (_options.Verbose)
                    ConsoleHelper.WriteWarning("⚠️ Не удалось удалить using: " + ex.Message);
                return code;
            }
        }

        private string AdaptCodeToContext(string code, CodeContext context)
        {
            // Mixed class-plus-statement fixing runs for full-program contexts and whenever the AI
            // returned a complete compilation unit, even for fragment or top-level inputs.
            if (context.Type == CodeType.Full || CodeContext.IsFullCompilationUnit(code))
                code = FixMixedCode(code);

            if (context.Type == CodeType.Full)
                return code;

            // For non-full contexts, a complete program from the AI is cut back to the fragment;
            // if extraction yields nothing the full text is kept.
            if (CodeContext.IsFullCompilationUnit(code))
            {
                var fragment = CodeContext.ExtractFragmentFromFullProgram(code);
                if (!string.IsNullOrWhiteSpace(fragment))
                {
                    if (_options.Verbose)
                        ConsoleHelper.WriteLine("📦 Извлечён фрагмент из полного кода", ConsoleColor.Cyan);
                    code = fragment;
                }
            }
            // A fragment goes back into its wrapper class, which the compiler and ExtractFinalCode
            // expect.
            return context.Type == CodeType.Fragment ? $"public class {context.WrapperName}\n{{\n{code}\n}}" : code;
        }

        /// <summary>
        /// Full and top-level code only has duplicate usings removed. For a fragment, the members
        /// of the class named WrapperName are joined with a blank line between them. If the class
        /// is missing, has no members or parsing throws, the wrapped code is returned.
        /// </summary>
        private string ExtractFinalCode(string workingCode, CodeContext context)
        {
            if (context.Type == CodeType.Full || context.Type == CodeType.TopLevelStatements)
                return workingCode.RemoveDuplicateUsings();

            try
            {
                var tree = CSharpSyntaxTree.ParseText(workingCode);
                var root = tree.GetRoot();
                var wrapper = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
                    .FirstOrDefault(c => c.Identifier.Text == context.WrapperName);

                if (wrapper != null && wrapper.Members.Any())
                {
                    var fragmentCode = string.Join(Environment.NewLine + Environment.NewLine,
                        wrapper.Members.Select(m => m.ToFullString().Trim()));
                    if (_options.Verbose)
                        ConsoleHelper.WriteLine($"📦 Извлечён фрагмент из обёртки {context.WrapperName}", ConsoleColor.Cyan);
                    return fragmentCode;
                }
            }
            catch { }

            return workingCode;
        }

        /// <summary>
        /// When the file has both class declarations and global statements, it moves the statements
        /// in their original order into a static void Main of a new public class Program appended
        /// at the end. Otherwise, or on any exception, the input is returned.
        /// </summary>
        private string FixMixedCode(string code)
        {
            try
            {
                var tree = CSharpSyntaxTree.ParseText(code);
                var root = tree.GetRoot();

                bool hasClasses = root.DescendantNodes().OfType<ClassDeclarationSyntax>().Any();
                bool hasGlobalStatements = root.DescendantNodes().OfType<GlobalStatementSyntax>().Any();

                if (hasClasses && hasGlobalStatements)
                {
                    if (_options.Verbose)
                        ConsoleHelper.WriteLine("🛠️ Обнаружена смесь класса и top-level statements. Оборачиваю top-level в метод Main.", ConsoleColor.Yellow);

                    var globalStatements = root.DescendantNodes().OfType<GlobalStatementSyntax>().ToList();
                    // KeepNoTrivia drops the whitespace and comments around the removed global
                    // statements; the statements themselves are reused as the Main body.
                    var newRoot = root.RemoveNodes(globalStatements, SyntaxRemoveOptions.KeepNoTrivia) as CompilationUnitSyntax;
                    if (newRoot == null)
                        return code;

                    var mainMethod = SyntaxFactory.MethodDeclaration(
                        SyntaxFactory.PredefinedType(SyntaxFactory.Token(SyntaxKind.VoidKeyword)),
                        "Main")
                        .WithModifiers(SyntaxFactory.TokenList(SyntaxFactory.Token(SyntaxKind.StaticKeyword)))
                        .WithBody(SyntaxFactory.Block(globalStatements.Select(g => g.Statement)));

                    var programClass = SyntaxFactory.ClassDeclaration("Program")
                        .WithModifiers(SyntaxFactory.TokenList(SyntaxFactory.Token(SyntaxKind.PublicKeyword)))
                        .WithMembers(SyntaxFactory.SingletonList<MemberDeclarationSyntax>(mainMethod));

                    newRoot = newRoot.AddMembers(programClass);
                    return newRoot.NormalizeWhitespace("    ", "\r\n").ToFullString();
                }
            }
            catch (Exception ex)
            {
                if (_options.Verbose)
                    ConsoleHelper.WriteWarning("⚠️ Не удалось исправить смешанный код: " + ex.Message);
            }

            return code;
        }

        /// <summary>
        /// Verbose mode prints every error grouped by id in id order. Otherwise it prints the first
        /// three groups with at most two errors each, then the number not shown, e.g. ten errors in
        /// four groups of two or more show six and report four more.
        /// </summary>
        private void PrintErrors(List<Diagnostic> errors)
        {
            ConsoleHelper.WriteLine($"⚠️ Найдено ошибок: {errors.Count}", ConsoleColor.Red);
            var groups = errors.GroupBy(e => e.Id).OrderBy(g => g.Key);
            if (_options.Verbose)
            {
                foreach (var group in groups)
                {
                    ConsoleHelper.WriteLine($"   {group.Key}: {group.Count()} ошибок", ConsoleColor.Red);
                    foreach (var err in group)
                    {
                        // Roslyn line positions are zero-based, so one is added for display.
                        var line = err.Location.GetLineSpan().StartLinePosition.Line + 1;
                        ConsoleHelper.WriteLine($"      [{line}] {err.GetMessage()}", ConsoleColor.Red);
                    }
                }
            }
            else
            {
                int shown = 0;
                foreach (var group in groups.Take(3))
                {
                    ConsoleHelper.WriteLine($"   {group.Key}: {group.Count()} ошибок", ConsoleColor.Red);
                    foreach (var err in group.Take(2))
                    {
                        shown++;
                        var line = err.Location.GetLineSpan().StartLinePosition.Line + 1;
                        ConsoleHelper.WriteLine($"      [{line}] {err.GetMessage()}", ConsoleColor.Red);
                    }
                }
                if (errors.Count > shown)
                    ConsoleHelper.WriteLine($"   ... и ещё {errors.Count - shown} ошибок", ConsoleColor.Red);
            }
        }

        private void PrintSuccess() => ConsoleHelper.WriteSuccess("✅ Компиляция успешна!");

        /// <summary>
        /// Can be called more than once; it disposes only the AI and optimizer helpers, not the
        /// compiler helper or the RAG engine passed in by the caller.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _ai?.Dispose();
                _optimizer?.Dispose();
                _disposed = true;
            }
        }
    }
}

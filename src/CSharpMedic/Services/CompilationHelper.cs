/*
 * Checks whether a piece of C# compiles and returns only its error diagnostics. Compile sorts the
 * input with DetectCodeKind: text with a type or namespace declaration at the start of a line is
 * compiled as a whole file after AddUsingsIfMissing prepends the standard usings it lacks. Any
 * other text is flattened by SanitizeForZenno and then wrapped by WrapCodeForSnippet into the body
 * of a generated static Run method. Both paths compile as a library against one reference set,
 * which GetReferences builds once and caches statically for every instance. Any exception thrown
 * during these steps comes back as a single synthetic CS9999 error.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using CSharpMedic.Infrastructure;

namespace CSharpMedic.Services;

/// <summary>How CompilationHelper wraps code: a script body or a full class file.</summary>
public enum CodeKind { Script, FullClass }

public class CompilationHelper
{
    /// <summary>
    /// Language version handed to the parser for every Compile call.
    /// </summary>
    private readonly LanguageVersion _langVersion;
    /// <summary>
    /// When set, Compile writes the final source to a temp file and logs errors and slow timings;
    /// results are the same either way.
    /// </summary>
    private readonly bool _verbose;
    /// <summary>
    /// Static, so all instances share one reference array for the life of the process; volatile so
    /// the unlocked first check in GetReferences sees an array fully published by the locked write.
    /// </summary>
    private static volatile MetadataReference[]? _cachedReferences;
    private static readonly object _referenceLock = new();
    /// <summary>
    /// Restarted at the start of each Compile and read only on the success path, for the verbose
    /// timing message.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();

    public CompilationHelper(LanguageVersion langVersion, bool verbose)
    {
        _langVersion = langVersion;
        _verbose = verbose;
    }

    /// <summary>
    /// Empty or whitespace input counts as a script. For example, "var x = 1;" has no declaration,
    /// so it is a Script, while a line "public sealed class Foo" matches the class pattern and
    /// makes the input a FullClass.
    /// </summary>
    private static CodeKind DetectCodeKind(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return CodeKind.Script;

        // Удаляем комментарии и строковые литералы для анализа, чтобы ложное срабатывание не сбило тип кода
        var cleanCode = Regex.Replace(code, @"//.*?$|/\*.*?\*/|@""[^""]*""", "", RegexOptions.Multiline | RegexOptions.Singleline);

        // Ищем объявления типов верхнего уровня (class/struct/interface/enum/record/namespace)
        var hasNamespace = Regex.IsMatch(cleanCode, @"^\s*namespace\s+[\w\.]+", RegexOptions.Multiline);
        // Allows at most one access modifier, followed by any run of static, abstract, sealed or
        // partial, so "public static partial class A" matches.
        var hasClass = Regex.IsMatch(cleanCode, @"^\s*(public\s+|private\s+|internal\s+)?(static\s+|abstract\s+|sealed\s+|partial\s+)*class\s+\w+", RegexOptions.Multiline);
        var hasStruct = Regex.IsMatch(cleanCode, @"^\s*(public\s+|private\s+|internal\s+)?(readonly\s+)?struct\s+\w+", RegexOptions.Multiline);
        var hasInterface = Regex.IsMatch(cleanCode, @"^\s*(public\s+|private\s+|internal\s+)?interface\s+\w+", RegexOptions.Multiline);
        var hasEnum = Regex.IsMatch(cleanCode, @"^\s*(public\s+|private\s+|internal\s+)?enum\s+\w+", RegexOptions.Multiline);
        var hasRecord = Regex.IsMatch(cleanCode, @"^\s*(public\s+|private\s+|internal\s+)?(sealed\s+|abstract\s+|partial\s+)*record\s+\w+", RegexOptions.Multiline);

        // A single match of any of these patterns is enough to compile the input as a full file
        // instead of wrapping it.
        return (hasNamespace || hasClass || hasStruct || hasInterface || hasEnum || hasRecord)
            ? CodeKind.FullClass
            : CodeKind.Script;
    }

    /// <summary>
    /// The entries are joined with newlines because AddUsingsIfMissing splits this text back into
    /// one directive per line, and WrapCodeForSnippet writes it unchanged as the file header.
    /// </summary>
    private static string GetStandardUsings() => string.Join("\n", new[]
    {
        "using System;",
        "using System.IO;",
        "using System.Text;",
        "using System.Text.RegularExpressions;",
        "using System.Linq;",
        "using System.Collections;",
        "using System.Collections.Generic;",
        "using System.Threading;",
        "using System.Threading.Tasks;",
        "using System.Net;",
        "using System.Net.Http;",
        "using System.Globalization;",
        "using System.ComponentModel;",
        "using System.Data;",
        "using System.Drawing;",
        "using System.Drawing.Imaging;",
        "using Newtonsoft.Json;",
        "using Newtonsoft.Json.Linq;",
        "using static ZennoPosterStub.ZennoGlobals;",
        "using ZennoPosterStub;",
        "using ZennoLab.InterfacesLibrary.Enums.Log;",
        "using ZennoLab.InterfacesLibrary.Enums.Http;"
    });

    /// <summary>
    /// Only Error-severity diagnostics are returned, so an empty list means the code compiled.
    /// Problems inside the compile steps never escape as exceptions.
    /// </summary>
    public List<Diagnostic> Compile(string code)
    {
        _stopwatch.Restart();
        string wrappedCode;
        SourceCodeKind parseKind;
        OutputKind outputKind;

        try
        {
            var codeKind = DetectCodeKind(code);
            if (codeKind == CodeKind.FullClass)
            {
                // Полный класс — добавляем недостающие usings в начало файла
                wrappedCode = AddUsingsIfMissing(code);
                parseKind = SourceCodeKind.Regular;
                // Для полного класса (Assembly/Library) используем Library, так как мы только проверяем компиляцию, а не запускаем .exe.
                // Library не требует точку входа Main.
                outputKind = OutputKind.DynamicallyLinkedLibrary;
            } else {
                // Snippet code is flattened before wrapping so that type and namespace shells, and
                // any Main or Run methods, do not end up inside the generated Run body.
                var sanitizedCode = SanitizeForZenno(code);
                wrappedCode = WrapCodeForSnippet(sanitizedCode);
                parseKind = SourceCodeKind.Regular;
                outputKind = OutputKind.DynamicallyLinkedLibrary;
            }

            if (_verbose)
            {
                try
                {
                    // The file name combines a timestamp with the code kind. Write failures are
                    // ignored, so the dump can never stop a compilation.
                    var dumpPath = Path.Combine(Path.GetTempPath(), $"compiled_{DateTime.Now:yyyyMMdd_HHmmss}_{codeKind}.cs");
                    File.WriteAllText(dumpPath, wrappedCode);
                    UILog.Info($"📄 Код на компиляцию ({codeKind}): {dumpPath}");
                }
                catch { }
            }

            var parseOptions = new CSharpParseOptions(
                languageVersion: _langVersion,
                documentationMode: DocumentationMode.Parse,
                kind: parseKind);

            // Diagnostic locations will name this fixed path, whichever mode was chosen.
            var syntaxTree = CSharpSyntaxTree.ParseText(
                wrappedCode,
                parseOptions,
                path: "code.cs");

            var references = GetReferences();

            // The effective options are library output, overflow checking, nullable context on and
            // unsafe code allowed. Importing metadata with All also makes non-public members of
            // the referenced assemblies visible.
            var compilation = CSharpCompilation.Create(
                "DynamicAssembly",
                new[] { syntaxTree },
                references,
                new CSharpCompilationOptions(
                    outputKind,
                    allowUnsafe: true,
                    platform: Platform.AnyCpu,
                    optimizationLevel: OptimizationLevel.Debug)
                .WithOverflowChecks(true)
                .WithOptimizationLevel(OptimizationLevel.Debug)
                .WithPlatform(Platform.AnyCpu)
                .WithAllowUnsafe(true)
                .WithNullableContextOptions(NullableContextOptions.Enable)
                .WithMetadataImportOptions(MetadataImportOptions.All));

            // GetDiagnostics covers parsing, declarations and method bodies. Warnings are dropped
            // here, so nullable warnings never reach the caller.
            var diagnostics = compilation.GetDiagnostics()
                .Where(d => d.Severity == DiagnosticSeverity.Error)
                .ToList();

            if (_verbose && diagnostics.Any())
            {
                UILog.Warning($"⚠️ Ошибки компиляции ({diagnostics.Count}):");
                // The log shows at most the first five errors; the returned list still holds all
                // of them.
                foreach (var diag in diagnostics.Take(5))
                {
                    UILog.Warning($"  {diag.Id}: {diag.GetMessage()}");
                }
            }

            _stopwatch.Stop();
            if (_verbose && _stopwatch.ElapsedMilliseconds > 100)
            {
                UILog.Info($"⏱️ Компиляция заняла {_stopwatch.ElapsedMilliseconds} мс");
            }

            return diagnostics;
        }
        catch (Exception ex)
        {
            if (_verbose)
                UILog.Info($"Ошибка компиляции: {ex.Message}");
            // The synthetic diagnostic has no source location and carries the exception message.
            return new List<Diagnostic>
            {
                CreateDiagnostic("CS9999", $"Ошибка компиляции: {ex.Message}")
            };
        }
    }

    /// <summary>
    /// Directives are compared after stripping every ';' and trimming, and without regard to case.
    /// For example, an existing "using System.Linq ;" becomes "using System.Linq" and matches the
    /// needed "using System.Linq;". Any line starting with "using " counts, wherever it sits in the
    /// file.
    /// </summary>
    private static string AddUsingsIfMissing(string code)
    {
        var neededUsings = GetStandardUsings().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(u => u.Trim())
                                              .Where(u => !string.IsNullOrEmpty(u))
                                              .ToList();

        var existingUsings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in code.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("using "))
                existingUsings.Add(trimmed.Replace(";", "").Trim());
        }

        var usingsToAdd = neededUsings.Where(u => !existingUsings.Contains(u.Replace(";", "").Trim())).ToList();
        // When nothing is missing, the input is returned as it came, with its original line
        // endings.
        if (!usingsToAdd.Any()) return code;

        // Splitting without removing empty entries keeps blank lines, so the layout survives the
        // rejoin; the rejoined text does use Environment.NewLine throughout.
        var lines = code.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToList();
        int insertIndex = 0;
        bool inBlockComment = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            // The insertion point moves past the leading run of usings, comments (a block comment
            // up to its closing line) and blank lines; the first other line stops the scan. For
            // example, with two usings and a blank line on top, the new usings go in at index 3.
            if (inBlockComment || t.StartsWith("using ") || t.StartsWith("//") || t.StartsWith("/*") || string.IsNullOrWhiteSpace(t))
            {
                insertIndex = i + 1;
                inBlockComment = (inBlockComment || t.StartsWith("/*")) && !t.Contains("*/");
            }
            else
                break;
        }

        var result = new List<string>();
        result.AddRange(lines.Take(insertIndex));
        result.AddRange(usingsToAdd);
        // The blank line separates the added directives from the code that follows.
        result.Add(string.Empty);
        result.AddRange(lines.Skip(insertIndex));
        return string.Join(Environment.NewLine, result);
    }

    /// <summary>
    /// Whitespace-only input is returned unchanged. Otherwise the text is parsed as a regular file,
    /// its members are flattened, and it is rebuilt with its own usings, four-space indentation and
    /// CRLF line endings.
    /// </summary>
    private static string SanitizeForZenno(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return code;

        var tree = CSharpSyntaxTree.ParseText(code);
        var root = (CompilationUnitSyntax)tree.GetRoot();

        var data = new MemberCollection() { topLevelMembers = new List<MemberDeclarationSyntax>() };
        CollectMembers(root.Members, ref data);

        var sanitizedRoot = SyntaxFactory
            .CompilationUnit()
            .WithUsings(root.Usings)
            .WithMembers(SyntaxFactory.List(data.topLevelMembers))
            .NormalizeWhitespace(indentation: "    ", eol: "\r\n", elasticTrivia: false);

        return sanitizedRoot.ToFullString().Trim();
    }

	/// <summary>
	/// Holds only a list reference, so items added through a copy would still land in the same
	/// list; the ref passing keeps a single instance anyway.
	/// </summary>
	private struct MemberCollection
	{
		public List<MemberDeclarationSyntax> topLevelMembers;

	}
	/// <summary>
	/// Works depth first: each namespace, class, struct, interface or record is replaced by its own
	/// members, so the declaration itself, with its name and base list, disappears. For example,
	/// "namespace N { class C { int f; void Run(){} void M(){} } }" yields "int f;" and "void
	/// M(){}".
	/// </summary>
	private static void CollectMembers(IEnumerable<MemberDeclarationSyntax> members, ref MemberCollection data)
	{
		foreach (var member in members)
		{
			switch (member)
			{
				case NamespaceDeclarationSyntax namespaceDeclaration:
					// Игнорируем namespaces, если нам нужен скрипт, но в идеале парсим члены рекурсивно.
					CollectMembers(namespaceDeclaration.Members, ref data);
					continue;

				case FileScopedNamespaceDeclarationSyntax fileScopedNamespaceDeclaration:
					CollectMembers(fileScopedNamespaceDeclaration.Members, ref data);
					continue;

				case ClassDeclarationSyntax classDeclaration:
					CollectMembers(classDeclaration.Members, ref data);
					continue;

				case StructDeclarationSyntax structDeclaration:
					CollectMembers(structDeclaration.Members, ref data);
					continue;

				case InterfaceDeclarationSyntax interfaceDeclaration:
					CollectMembers(interfaceDeclaration.Members, ref data);
					continue;

				case RecordDeclarationSyntax recordDeclaration:
					CollectMembers(recordDeclaration.Members, ref data);
					continue;

				case EnumDeclarationSyntax:
					// Enums не имеют executable code
					continue;

				// The name test is exact and case-sensitive and ignores the signature, so every
				// overload named Main or Run is dropped.
				case MethodDeclarationSyntax method:
					// Пропускаем точки входа (Main / Run), т.к. Zenno-Helper сам генерит Runner,
					// который вызывает Run(). Если оставить оригинальный Run(), произойдет коллизия методов.
					if (method.Identifier.Text == "Main" || method.Identifier.Text == "Run")
						continue;
					// Breaking out of the switch falls through to the Add below; top-level
					// statements, fields, properties and other members take this path too.
					break;
			}
			data.topLevelMembers.Add(member);
		}
	}
	// Оборачивает код скрипта в класс с корректным объявлением Run в зависимости от async/await.
	private static string WrapCodeForSnippet(string userCode)
    {
        // Empty input becomes a lone empty statement, so the generated Run body is never blank.
        var cleaned = (userCode ?? "").Trim();
        if (string.IsNullOrEmpty(cleaned))
            cleaned = ";";

        var usings = GetStandardUsings();
        // The script's own using directives go to the top of the file, after the standard ones.
        var scriptRoot = CSharpSyntaxTree.ParseText(cleaned).GetCompilationUnitRoot();
        // Using directives are not allowed inside a method body, so they are moved into the file
        // header.
        if (scriptRoot.Usings.Any())
        {
            usings += "\n" + scriptRoot.Usings.ToFullString().Trim();
            scriptRoot = scriptRoot.WithUsings(default);
            // Rebuilding cleaned from scriptRoot keeps text offsets and tree positions in step,
            // which the FindToken call in the return rewrite below depends on.
            cleaned = scriptRoot.ToFullString();
        }

        // Используем синтаксический дерево для проверки наличия await без ложных срабатывания на словах вроде "await"
        bool needsAwait = false;
        try
        {
            // Only a real await expression counts, so the word inside a string or a comment does
            // not make Run async.
            needsAwait = scriptRoot.DescendantNodes().OfType<AwaitExpressionSyntax>().Any();
        }
        catch
        {
            // Fallback, если не получилось распарсить (не должно случаться)
            needsAwait = cleaned.Contains(" await ") || cleaned.Contains("await ");
        }

        // Заменяем return без аргументов на return null; в локальных функциях и лямбдах он остаётся
        var patched = Regex.Replace(cleaned, @"\breturn\s*;", m => scriptRoot.FindToken(m.Index).Parent!.Ancestors()
            .Any(a => a is LocalFunctionStatementSyntax or AnonymousFunctionExpressionSyntax) ? m.Value : "return null;", RegexOptions.Multiline);

        var sb = new StringBuilder();
        sb.AppendLine(usings);
        sb.AppendLine();
        sb.AppendLine("namespace DynamicScript");
        sb.AppendLine("{");
        sb.AppendLine("    public static class __Runner");
        sb.AppendLine("    {");

        // With an await present, Run becomes async and returns Task<object?>, so awaits and value
        // returns both compile.
        if (needsAwait)
            sb.AppendLine("        public static async System.Threading.Tasks.Task<object?> Run()");
        else
            sb.AppendLine("        public static object? Run()");

        sb.AppendLine("        {");

        // The twelve-space indent only tidies the dumped file; it does not change what compiles.
        var lines = patched.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        foreach (var line in lines)
        {
            sb.Append("            ");
            sb.AppendLine(line);
        }

        sb.AppendLine();
        // This closing return gives the method a value on every path when the script falls off its
        // end; if the script already returned, only an unreachable-code warning appears, and that
        // is filtered out.
        sb.AppendLine("            return null;");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine("}");

        return sb.ToString();
    }

    /// <summary>
    /// Builds a one-off Error descriptor that is enabled by default, so Compile can report its own
    /// failures in the same list as compiler errors.
    /// </summary>
    private static Diagnostic CreateDiagnostic(string id, string message)
    {
        var descriptor = new DiagnosticDescriptor(
            id, "Compilation Error",
            message, "Compiler",
            DiagnosticSeverity.Error, true);
        return Diagnostic.Create(descriptor, Location.None);
    }

	/// <summary>
	/// True when any diagnostic has one of these ids, which concern unresolved references, types or
	/// namespaces rather than ordinary mistakes in the code.
	/// </summary>
	public static bool HasCriticalErrors(List<Diagnostic> diagnostics)
    => diagnostics.Any(d => d.Id is
        "CS0012" // MissingReferenceError
        or "CS0518" // TypeDefinitionError
        or "CS0234" // Namespace or type not found
        or "CS0246" // Type or namespace name not found
        or "CS1701");

    /// <summary>
    /// Uses double-checked locking, so the set is built only once, by the first caller. A reference
    /// that fails to load is skipped silently, and the cached set is never rebuilt afterwards.
    /// </summary>
    private static MetadataReference[] GetReferences()
    {
        if (_cachedReferences is not null)
            return _cachedReferences;

        lock (_referenceLock)
        {
            if (_cachedReferences is not null)
                return _cachedReferences;

            var references = new List<MetadataReference>();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var essentialTypes = new[]
            {
                typeof(object), typeof(Console), typeof(Enumerable), typeof(Task),
                typeof(HttpClient), typeof(File), typeof(Regex), typeof(StringBuilder),
                typeof(System.Collections.Generic.List<>), typeof(System.Collections.Generic.HashSet<>),
                typeof(System.Drawing.Bitmap), typeof(System.Drawing.Image),
                typeof(MemoryStream), typeof(System.Data.DataTable), typeof(Newtonsoft.Json.JsonConvert)
            };

            foreach (var type in essentialTypes)
            {
                try
                {
                    var asm = type.Assembly;
                    // Assemblies with an empty Location, such as those bundled into a single-file
                    // app, are skipped. Add returns false for a path already taken, which also
                    // stops duplicates.
                    if (!string.IsNullOrEmpty(asm.Location) && added.Add(asm.Location))
                        references.Add(MetadataReference.CreateFromFile(asm.Location));
                }
                catch { }
            }

            // Стаб ZennoPoster: ищем рядом с приложением и в bin (MSIX / publish / build).
            try
            {
                var zennoDll = FindZennoPosterStubs();
                if (zennoDll != null && added.Add(zennoDll))
                    references.Add(MetadataReference.CreateFromFile(zennoDll));
            }
            catch { }

            // Полный RuntimeRef: MSIX install folder / publish exe часто без сборки localappdata; TRUSTED_PLATFORM_ASSEMBLIES — fallback.
            var trusted = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string;
            if (!string.IsNullOrEmpty(trusted))
            {
                // The runtime gives this list as one string joined by the platform path separator;
                // each existing file that has not been added yet becomes a reference.
                foreach (var path in trusted.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (File.Exists(path) && added.Add(path))
                    {
                        try { references.Add(MetadataReference.CreateFromFile(path)); } catch { }
                    }
                }
            }

            // A second pass by display name removes duplicates that reached the list through
            // different paths.
            var uniqueRefs = references.GroupBy(r => r.Display).Select(g => g.First());
            _cachedReferences = uniqueRefs.ToArray();
            return _cachedReferences;
        }
    }

    /// <summary>Ищет ZennoPosterStubs.dll по типичным путям (base dir exe/приложения, папка с dll, bin, publish).</summary>
    private static string? FindZennoPosterStubs()
    {
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "ZennoPosterStubs.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZennoPosterStubs.dll"),
            Path.Combine(Directory.GetCurrentDirectory(), "ZennoPosterStubs.dll"),
            Path.Combine(AppContext.BaseDirectory, "bin", "ZennoPosterStubs.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "ZennoPosterStubs.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "ZennoPosterStubs.dll")
        };
        try
        {
            var entry = Assembly.GetEntryAssembly();
            if (entry != null && !string.IsNullOrEmpty(entry.Location))
            {
                var dir = Path.GetDirectoryName(entry.Location) ?? "";
                candidates.Add(Path.Combine(dir, "ZennoPosterStubs.dll"));
                candidates.Add(Path.Combine(dir, "bin", "ZennoPosterStubs.dll"));
            }
        }
        catch { }
        return candidates.Distinct().FirstOrDefault(File.Exists);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpMedic.Services
{
    /// <summary>
    /// Класс для анализа и подготовки кода к компиляции.
    /// Автоматически определяет тип кода (фрагмент, полный класс, Top-Level Statements)
    /// и подготавливает его с необходимыми обертками и using директивами.
    /// </summary>
    public class CodeContext
    {
        /// <summary>
        /// Тип кода, определяющий способ обработки при компиляции.
        /// </summary>
        public CodeType Type { get; private set; } = CodeType.Fragment;

        /// <summary>
        /// Оригинальный код, полученный от пользователя.
        /// </summary>
        public string OriginalFragment { get; private set; } = string.Empty;

        /// <summary>
        /// Подготовленный код, готовый к компиляции (обернут в нужную структуру).
        /// </summary>
        public string WrappedCode { get; private set; } = string.Empty;

        /// <summary>
        /// Обнаруженный тип (вид) C# элемента в коде.
        /// </summary>
        public string DetectedKind { get; private set; } = "Unknown";

        /// <summary>
        /// Имя созданного класса-обертки (если был использован WrapFragmentIntelligently).
        /// Пустая строка, если обертка не создавалась.
        /// </summary>
        public string WrapperName { get; private set; } = string.Empty;

        // Статический счетчик для уникальных имен обертков.
        private static int _wrapperCounter;

        private CodeContext() { }

        /// <summary>
        /// Анализирует предоставленный код и возвращает объект
        /// <see cref="CodeContext"/>, содержащий информацию о типе кода и
        /// подготовленную версию для компиляции.
        /// </summary>
        /// <param name="code">Код для анализа. Может быть фрагментом, полным классом или top-level statements.</param>
        /// <param name="verbose">Флаг, включающий подробное логирование (для компиляторов/отладки).</param>
        /// <returns>Объект <see cref="CodeContext"/> с результатами анализа.</returns>
        /// <example>
        /// <code>
        /// var ctx = CodeContext.Analyze(code, verbose: false);
        /// Console.WriteLine(ctx.DetectedKind); // "Method", "Class", ...
        /// Console.WriteLine(ctx.WrappedCode); // Код, готовый к компиляции
        /// if (!string.IsNullOrEmpty(ctx.WrapperName))
        ///     Console.WriteLine($"Использовался wrapper: {ctx.WrapperName}");
        /// </code>
        /// </example>
        public static CodeContext Analyze(string code, bool verbose = false)
        {
            // Null input becomes an empty string, so every later step can assume a non-null
            // string.
            string trimmed = code?.Trim() ?? string.Empty;
            var context = new CodeContext
            {
                OriginalFragment = trimmed,
                DetectedKind = DetectCodeKind(trimmed)
            };

            // Checked before the kind test, so text that declares any type or namespace is kept as
            // is even when it also has top-level statements; DetectedKind can still read
            // "TopLevelStatements" only when no type or namespace is present.
            if (IsFullCompilationUnit(trimmed))
            {
                context.Type = CodeType.Full;
                context.WrappedCode = trimmed;
                context.WrapperName = string.Empty;
                if (verbose) LogVerbose($"📋 Обнаружен полный код ({context.DetectedKind})");
            }
            else if (context.DetectedKind == "TopLevelStatements")
            {
                context.Type = CodeType.TopLevelStatements;
                context.WrappedCode = PrepareTopLevelStatements(trimmed);
                context.WrapperName = string.Empty;
                if (verbose) LogVerbose($"📋 Обнаружен top-level statements код");
            }
            else
            {
                context.Type = CodeType.Fragment;
                (context.WrappedCode, context.WrapperName) = WrapFragmentIntelligently(trimmed);
                if (verbose) LogVerbose($"📋 Обнаружен фрагмент ({context.DetectedKind})");
            }

            return context;
        }

        /// <summary>
        /// Определяет тип (вид) кода C#.
        /// Например: Class, Struct, Method, Property, Expression и т.д.
        /// </summary>
        /// <param name="code">C# код для анализа.</param>
        /// <returns>Строковое представление типа кода.</returns>
        private static string DetectCodeKind(string code)
        {
            // Empty or whitespace-only input returns "Empty"; Analyze then falls to the fragment
            // branch and wraps an empty body.
            if (string.IsNullOrWhiteSpace(code))
                return "Empty";

            try
            {
                var tree = CSharpSyntaxTree.ParseText(code);
                var root = tree.GetRoot();

                // Order matters: the first match wins, so a method inside a class reports "Class",
                // and a fragment holding both a property and a method reports "Method". Moving a
                // check changes what callers see in DetectedKind.
                if (root.DescendantNodes().OfType<ClassDeclarationSyntax>().Any())
                    return "Class";
                if (root.DescendantNodes().OfType<StructDeclarationSyntax>().Any())
                    return "Struct";
                if (root.DescendantNodes().OfType<InterfaceDeclarationSyntax>().Any())
                    return "Interface";
                if (root.DescendantNodes().OfType<EnumDeclarationSyntax>().Any())
                    return "Enum";
                if (root.DescendantNodes().OfType<RecordDeclarationSyntax>().Any())
                    return "Record";

                if (root.DescendantNodes().OfType<MethodDeclarationSyntax>().Any())
                    return "Method";
                if (root.DescendantNodes().OfType<PropertyDeclarationSyntax>().Any())
                    return "Property";
                if (root.DescendantNodes().OfType<FieldDeclarationSyntax>().Any())
                    return "Field";
                if (root.DescendantNodes().OfType<ConstructorDeclarationSyntax>().Any())
                    return "Constructor";
                if (root.DescendantNodes().OfType<DestructorDeclarationSyntax>().Any())
                    return "Destructor";
                if (root.DescendantNodes().OfType<OperatorDeclarationSyntax>().Any())
                    return "Operator";
                if (root.DescendantNodes().OfType<ConversionOperatorDeclarationSyntax>().Any())
                    return "Conversion";
                if (root.DescendantNodes().OfType<IndexerDeclarationSyntax>().Any())
                    return "Indexer";
                if (root.DescendantNodes().OfType<EventDeclarationSyntax>().Any())
                    return "Event";
                if (root.DescendantNodes().OfType<DelegateDeclarationSyntax>().Any())
                    return "Delegate";
                if (root.DescendantNodes().OfType<NamespaceDeclarationSyntax>().Any())
                    return "Namespace";
                if (root.DescendantNodes().OfType<FileScopedNamespaceDeclarationSyntax>().Any())
                    return "FileScopedNamespace";
                // Roslyn parses loose statements at file level as GlobalStatementSyntax, so a bare
                // statement like "x = 1;" usually lands here rather than in the Expression or
                // LocalDeclaration checks below.
                if (root.DescendantNodes().OfType<GlobalStatementSyntax>().Any())
                    return "TopLevelStatements";

                if (root.DescendantNodes().OfType<UsingDirectiveSyntax>().Any())
                    return "UsingDirectives";

                if (root.DescendantNodes().OfType<ExpressionStatementSyntax>().Any())
                    return "Expression";
                if (root.DescendantNodes().OfType<LocalDeclarationStatementSyntax>().Any())
                    return "LocalDeclaration";

            }
            catch
            {
                // парсинг не обязан проходить для неполных фрагментов
            }

            // Reached when nothing matched; ParseText rarely throws, so this mostly means the tree
            // held none of the listed node kinds.
            return "Unknown";
        }

        /// <summary>
        /// Проверяет, является ли код полной единицей компиляции C#
        /// (содержит ли он объявление типа или пространства имен).
        /// </summary>
        /// <param name="code">C# код для проверки.</param>
        /// <returns>true, если код содержит объявление типа или пространства имен; иначе false.</returns>
        public static bool IsFullCompilationUnit(string code)
        {
            try
            {
                var tree = CSharpSyntaxTree.ParseText(code);
                var root = tree.GetRoot();
                // BaseTypeDeclarationSyntax covers class, struct, interface, enum and record, but
                // not delegates, so a lone delegate declaration is not treated as full code.
                return root.DescendantNodes().OfType<BaseTypeDeclarationSyntax>().Any() ||
                       root.DescendantNodes().OfType<NamespaceDeclarationSyntax>().Any() ||
                       root.DescendantNodes().OfType<FileScopedNamespaceDeclarationSyntax>().Any();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Подготавливает Top-Level Statements код: удаляет дублирующиеся using директивы.
        /// </summary>
        /// <param name="code">Top-Level Statements код для подготовки.</param>
        /// <returns>Подготовленный код с очищенными using директивами.</returns>
        private static string PrepareTopLevelStatements(string code)
        {
            try
            {
                return CodeContextHelpers.RemoveDuplicateUsings(code);
            }
            catch
            {
                return code;
            }
        }

        /// <summary>
        /// "Интеллектуально" оборачивает кодовый фрагмент во временный класс
        /// с автоматически определёнными using-ами.
        /// </summary>
        /// <param name="fragment">Код для обертки (метод, свойство, выражение и т.д.).</param>
        /// <param name="maxLength">Максимально допустимая длина кода.</param>
        /// <returns>
        /// Кортеж, содержащий:
        /// - Item1 (string): Подготовленный C# код с using-ами и обёрткой.
        /// - Item2 (string): Имя созданного класса-обертки или пустая строка.
        /// </returns>
        public static (string code, string wrapperName) WrapFragmentIntelligently(string fragment, int maxLength = 50000)
        {
            if (fragment == null) fragment = string.Empty;

            if (fragment.Length > maxLength)
            {
                try
                {
                    // Console writes are guarded because setting the colour can throw when no
                    // console is attached; a failure there must not stop the wrapping.
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine($"⚠️ Код слишком большой. Обрезаю до {maxLength} символов.");
                    Console.ResetColor();
                }
                catch
                {
                    // ignore
                }

                // Cutting at a fixed character count can split a token or leave braces unbalanced;
                // the wrapped result may then fail to compile for that reason alone.
                fragment = fragment.Substring(0, maxLength);
            }

            string wrapperName = GenerateUniqueWrapperName(fragment);
            var usings = DetermineNeededUsings(fragment);
            string usingBlock = string.Join(Environment.NewLine, usings.OrderBy(u => u));

            // The using set and the wrapper name are computed before this check, so a full unit
            // still advances the wrapper counter even though it is returned unwrapped with an
            // empty name.
            if (IsFullCompilationUnit(fragment))
            {
                return (fragment, string.Empty);
            }
            // Plain substring tests, so a word such as "class " inside a string or comment also
            // counts. Type declarations and members get the same class wrapper, without a method
            // body.
            if (IsLikelyTypeDeclaration(fragment))
            {
                string code = $"{usingBlock}\n\npublic class {wrapperName}\n{{\n{IndentLines(fragment, 4)}\n}}";
                return (code, wrapperName);
            }
            // Runs after the type check and before the statement check, so a declaration with
            // parentheses, such as "void Foo() { }", is placed directly in the class body; calls and
            // assignments such as "Foo(1);" go to TempMethod.
            if (IsLikelyMember(fragment))
            {
                string code = $"{usingBlock}\n\npublic class {wrapperName}\n{{\n{IndentLines(fragment, 4)}\n}}";
                return (code, wrapperName);
            }
            // Statements go inside TempMethod with 8 spaces, since they are only legal within a
            // method body.
            if (IsLikelyStatement(fragment))
            {
                string code = $"{usingBlock}\n\npublic class {wrapperName}\n{{\n    public void TempMethod()\n    {{\n{IndentLines(fragment, 8)}\n    }}\n}}";
                return (code, wrapperName);
            }

            // Any text that matched no test is still wrapped as a method body, so the result
            // always has a wrapper name.
            var fallbackCode = $"{usingBlock}\n\npublic class {wrapperName}\n{{\n    public void TempMethod()\n    {{\n{IndentLines(fragment, 8)}\n    }}\n}}";
            return (fallbackCode, wrapperName);
        }

        /// <summary>
        /// Определяет необходимые using-директивы, основываясь на содержимом кода.
        /// Анализирует идентификаторы и ключевые слова в коде для выбора подходящих using-ов.
        /// </summary>
        /// <param name="code">C# код для анализа.</param>
        /// <returns>Множество необходимых using-директив.</returns>
        public static HashSet<string> DetermineNeededUsings(string code)
        {
            // Ordinal comparison keeps the set exact, and the caller sorts it ordinally too, so
            // the using block order is stable for the same input.
            var usings = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(code)) return usings;

            try
            {
                var tree = CSharpSyntaxTree.ParseText(code);
                var root = tree.GetRoot();

                var identifiers = root.DescendantTokens()
                    .Where(t => t.IsKind(SyntaxKind.IdentifierToken))
                    .Select(t => t.Text)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                // Identifier tokens never include backticks or angle brackets, so only "Task" can
                // match here; "async " is a text check because async is a keyword, not an
                // identifier.
                if (CodeContextHelpers.ContainsAny(identifiers, "Task", "Task`1", "Task<T>") || code.Contains("async "))
                    usings.Add("using System.Threading.Tasks;");

                if (CodeContextHelpers.ContainsAny(identifiers, "HttpClient", "HttpResponseMessage", "HttpRequestMessage"))
                    usings.Add("using System.Net.Http;");

                if (CodeContextHelpers.ContainsAny(identifiers, "File", "Directory", "Path") || code.Contains("File.Read") || code.Contains("Directory."))
                    usings.Add("using System.IO;");

                // The text checks also match inside strings and comments, so a using may be added
                // that the code never needs; an extra using is harmless to compilation.
                if (identifiers.Contains("StringBuilder") || code.Contains("StringBuilder"))
                    usings.Add("using System.Text;");

                if (identifiers.Contains("Regex") || code.Contains("Regex"))
                    usings.Add("using System.Text.RegularExpressions;");

                if (CodeContextHelpers.ContainsAny(identifiers, "List", "Dictionary", "HashSet", "IEnumerable", "IQueryable", "Queue", "Stack"))
                    usings.Add("using System.Collections.Generic;");

                if (CodeContextHelpers.ContainsAny(identifiers, "IEnumerable", "IQueryable", "Enumerable", "Select", "Where", "OrderBy", "ToList"))
                    usings.Add("using System.Linq;");

                if (identifiers.Contains("Console") || code.Contains("Console."))
                    usings.Add("using System;");

                if (CodeContextHelpers.ContainsAny(identifiers, "Thread", "ThreadPool", "Interlocked") || code.Contains("Thread."))
                    usings.Add("using System.Threading;");

                // Can add the same directive as the Task check above; the HashSet keeps only one
                // copy.
                if (CodeContextHelpers.ContainsAny(identifiers, "Parallel", "PLINQ") || code.Contains("Parallel."))
                    usings.Add("using System.Threading.Tasks;");
            }
            catch
            {
                // не обязательный анализ
            }

            return usings;
        }

        /// <summary>
        /// Генерирует уникальное имя для class-обёртки.
        /// </summary>
        /// <param name="fragment">Код для анализа.</param>
        /// <returns>Уникальное имя для class.</returns>
        private static string GenerateUniqueWrapperName(string fragment)
        {
            try
            {
                var tree = CSharpSyntaxTree.ParseText(fragment);
                var root = tree.GetRoot();

                var method = root.DescendantNodes().OfType<MethodDeclarationSyntax>().FirstOrDefault();
                if (method != null)
                    return $"Wrapper_{SanitizeIdentifier(method.Identifier.Text)}_{Interlocked.Increment(ref _wrapperCounter)}";

                var cls = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
                if (cls != null)
                    return $"{SanitizeIdentifier(cls.Identifier.Text)}Wrapper_{Interlocked.Increment(ref _wrapperCounter)}";
            }
            catch
            {
                // если код неполный или не парсится — просто игнорируем
            }

            // Also used when parsing fails or no method or class is found, e.g. "Wrapper_7".
            return $"Wrapper_{Interlocked.Increment(ref _wrapperCounter)}";
        }

        /// <summary>
        /// Санитизирует идентификатор, удаляя недопустимые символы.
        /// </summary>
        /// <param name="id">Идентификатор для санитизации.</param>
        /// <returns>Санитизированный идентификатор.</returns>
        private static string SanitizeIdentifier(string id)
        {
            // "X" ensures the name part is never empty, so the wrapper name remains a valid
            // identifier.
            if (string.IsNullOrWhiteSpace(id)) return "X";

            var sb = new StringBuilder();
            foreach (char ch in id)
            {
                // char.IsLetterOrDigit accepts Unicode letters, which C# identifiers allow; an "@"
                // prefix on a verbatim identifier is removed.
                if (char.IsLetterOrDigit(ch) || ch == '_')
                    sb.Append(ch);
            }

            if (sb.Length == 0) return "X";
            return sb.ToString();
        }

        /// <summary>
        /// Проверяет, похож ли код на объявление типа (class, struct, interface, etc).
        /// </summary>
        /// <param name="code">Код для проверки.</param>
        /// <returns>true, если код похож на объявление типа.</returns>
        private static bool IsLikelyTypeDeclaration(string code) =>
            CodeContextHelpers.ContainsAny(code, "class ", "struct ", "interface ", "enum ", "record ");

        /// <summary>
        /// Проверяет, похож ли код на член типа (метод, свойство).
        /// </summary>
        /// <param name="code">Код для проверки.</param>
        /// <returns>true, если код похож на член типа.</returns>
        private static bool IsLikelyMember(string code) =>
            // Code made only of calls and assignments is a statement, whatever its parentheses.
            !CSharpSyntaxTree.ParseText(code).GetCompilationUnitRoot().Members
                .All(m => m is GlobalStatementSyntax { Statement: ExpressionStatementSyntax }) &&
            (code.Contains("(") && code.Contains(")") ||
            CodeContextHelpers.ContainsAny(code, "{ get;", "{ set;") ||
            code.Contains("=>") && !code.Contains("(") ||
            (code.TrimEnd().EndsWith(";") && !code.Contains("(") && !code.Contains(")")));

        /// <summary>
        /// Проверяет, похож ли код на выполняемый statement (выражение, присваивание, если/for/while).
        /// </summary>
        /// <param name="code">Код для проверки.</param>
        /// <returns>true, если код похож на executable statement.</returns>
        private static bool IsLikelyStatement(string code) =>
            CodeContextHelpers.ContainsAny(code, "=", "if ", "for ", "while ", "foreach ", "switch ", "try ", "return ", "throw ", "using ", "lock ", "unsafe ");

        /// <summary>
        /// Извлекает полезный фрагмент из полной программы: члены классов,
        /// top-level statements или объявления членов.
        /// </summary>
        /// <param name="fullCode">Полный код программы.</param>
        /// <returns>Извлеченный фрагмент или null, если извлечение невозможно.</returns>
        public static string? ExtractFragmentFromFullProgram(string fullCode)
        {
            if (string.IsNullOrWhiteSpace(fullCode))
                return null;

            try
            {
                var tree = CSharpSyntaxTree.ParseText(fullCode);
                var root = tree.GetRoot();

                var classes = root.DescendantNodes().OfType<ClassDeclarationSyntax>().ToList();
                if (classes.Any())
                {
                    // Members of the outermost classes are joined into one list; a nested class
                    // shows up once, as a member of the class that holds it.
                    var members = classes.Where(c => !c.Ancestors().OfType<ClassDeclarationSyntax>().Any())
                        .SelectMany(c => c.Members).ToList();
                    if (members.Any())
                    {
                        return string.Join(Environment.NewLine + Environment.NewLine,
                            members.Select(m => m.ToFullString().Trim()));
                    }
                }

                // Only reached when no class has any members.
                var statements = root.DescendantNodes().OfType<GlobalStatementSyntax>().ToList();
                if (statements.Any())
                {
                    return string.Join(Environment.NewLine,
                        statements.Select(s => s.ToFullString().Trim()));
                }

                var decls = root.DescendantNodes().OfType<MemberDeclarationSyntax>().ToList();
                if (decls.Any())
                {
                    return string.Join(Environment.NewLine + Environment.NewLine,
                        decls.Select(d => d.ToFullString().Trim()));
                }
            }
            catch
            {
                // при ошибке разбора возвращается null
            }

            return null;
        }

        /// <summary>
        /// Логирует сообщение в verbose режиме.
        /// </summary>
        /// <param name="message">Сообщение для логирования.</param>
        private static void LogVerbose(string message)
        {
            try
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine(message);
                Console.ResetColor();
            }
            catch
            {
                // ignore logging errors
            }
        }

        /// <summary>
        /// Добавляет отступ к каждой строке текста.
        /// </summary>
        /// <param name="text">Текст для добавления отступов.</param>
        /// <param name="spaces">Количество пробелов для отступа.</param>
        /// <returns>Текст с добавленными отступами.</returns>
        private static string IndentLines(string text, int spaces)
        {
            // Empty text gives an empty string, not a single padded blank line.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            string pad = new string(' ', spaces);
            // Line endings are normalised first so that "\r\n" input does not leave a stray "\r"
            // before each pad; output joins with Environment.NewLine.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            return string.Join(Environment.NewLine, lines.Select(l => pad + l));
        }
    }

    /// <summary>
    /// Вид кода, от которого зависит подготовка к компиляции.
    /// </summary>
    public enum CodeType { Fragment, TopLevelStatements, Full }
}

/*
 * Checks the compile side of the healer. Programs of several shapes must pass a dry run without a
 * model: sealed and partial classes, a namespaced class after a block comment, top-level
 * statements, and local functions. The file also checks that a wrapped call compiles with no
 * errors and how members are pulled out of a full program.
 */
using CSharpMedic.Models;
using CSharpMedic.Services;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpMedic.Tests;

public class CompilationTests
{
    [Theory]
    [InlineData("public sealed class Counter\n{\n    public int Next(int n) { return n + 1; }\n}")]
    [InlineData("public partial class Counter\n{\n    public int Next(int n) { return n + 1; }\n}")]
    [InlineData("/*\n * Counter\n * keeps what it has seen\n */\nnamespace Tools\n{\n    public class Counter { public List<int> Seen = new List<int>(); }\n}")]
    [InlineData("using System.Security.Cryptography;\nvar hash = SHA256.HashData(new byte[] { 1 });\nConsole.WriteLine(hash.Length);")]
    [InlineData("void Log(string text)\n{\n    if (text == null) return;\n    Console.WriteLine(text);\n}\nLog(\"done\");")]
    [InlineData("long Size(string path)\n{\n    using FileStream stream = File.OpenRead(path);\n    return stream.Length;\n}\nConsole.WriteLine(Size(\"a.txt\"));")]
    public async Task ValidCode_CompilesWithoutAModel(string code)
    {
        // A dry run ends with null at the first compile error.
        using var healer = new CodeHealer(new HealerOptions(DryRun: true, Optimize: false));
        // A non-null result means the dry run hit no compile error, since it would have returned
        // null at the first one.
        Assert.NotNull(await healer.HealAsync(code));
    }

    [Fact]
    public void WrapFragment_PutsACallInsideTheMethodBody()
    {
        var (code, _) = CodeContext.WrapFragmentIntelligently("Console.WriteLine(\"ready\");");
        // Compile returns the errors it found, so an empty result means the wrapper placed the
        // call where a statement is allowed.
        Assert.Empty(new CompilationHelper(LanguageVersion.Latest, false).Compile(code));
    }

    [Fact]
    public void ExtractFragment_GivesANestedClassOnce()
    {
        var fragment = CodeContext.ExtractFragmentFromFullProgram(
            "public class Outer\n{\n    public class Inner { public int Size; }\n    public int Count;\n}");
        // Only Outer's members come back, joined by a blank line; Inner appears once, not again as
        // a separate type. ReplaceLineEndings matches the expected text to the platform newline.
        Assert.Equal("public class Inner { public int Size; }\n\npublic int Count;".ReplaceLineEndings(), fragment);
    }
}

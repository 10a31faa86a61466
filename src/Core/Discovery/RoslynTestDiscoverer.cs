/*
 * Lists xUnit-style test methods by parsing every .cs file under a project's folder as syntax.
 * Each method with a Fact or Theory attribute gets a dotted name built from its enclosing
 * namespaces, its enclosing types and the method itself. It also collects two-argument Trait
 * attributes from the method and its enclosing types, reads a named Skip argument, and records the
 * 1-based line of the method name. AttributeName normalises attribute spellings so these checks
 * match, and Literal turns argument expressions into text.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using TestBench.Core.Model;

namespace TestBench.Core.Discovery;

/// Reads syntax only, with no compilation, so a project that does not build can still be listed.
public sealed class RoslynTestDiscoverer
{
    public async Task<IReadOnlyList<DiscoveredTest>> DiscoverAsync(string project, CancellationToken cancellationToken)
    {
        // The project path names a file, so its folder is the root that SourceFiles walks.
        var directory = Path.GetDirectoryName(Path.GetFullPath(project))!;
        var tests = new List<DiscoveredTest>();
        // Ordinal ordering makes the output order independent of how the file system enumerates
        // files.
        foreach (var file in SourceFiles(directory).Order(StringComparer.Ordinal))
        {
            var text = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
            var root = await CSharpSyntaxTree.ParseText(text, path: file, cancellationToken: cancellationToken)
                .GetRootAsync(cancellationToken).ConfigureAwait(false);
            foreach (var method in root.DescendantNodes().OfType<MethodDeclarationSyntax>())
            {
                // Only the first Fact or Theory attribute counts, so a method carrying both is
                // reported once, as whichever comes first.
                var attribute = method.AttributeLists.SelectMany(list => list.Attributes)
                    .FirstOrDefault(candidate => AttributeName(candidate) is "Fact" or "Theory");
                if (attribute is null)
                {
                    continue;
                }

                var containers = method.Ancestors().ToList();
                // Ancestors run from the method outward, hence the Reverse calls. Example: method
                // Adds in class Inner, nested in Outer, in namespace A.B, gives A.B, Outer, Inner
                // and Adds, joined as A.B.Outer.Inner.Adds. A file with no namespace yields an
                // empty first part, which the Length filter drops.
                var names = containers.OfType<BaseTypeDeclarationSyntax>().Select(type => type.Identifier.Text).Reverse()
                    .Prepend(string.Join(".", containers.OfType<BaseNamespaceDeclarationSyntax>().Select(ns => ns.Name.ToString()).Reverse()))
                    .Append(method.Identifier.Text)
                    .Where(part => part.Length > 0);
                // Traits with the wrong argument count are dropped instead of failing discovery.
                // Type-level traits come first, innermost type first, followed by the method's own
                // traits.
                var traits = containers.OfType<TypeDeclarationSyntax>().SelectMany(type => type.AttributeLists)
                    .Concat(method.AttributeLists)
                    .SelectMany(list => list.Attributes)
                    .Where(candidate => AttributeName(candidate) == "Trait" && candidate.ArgumentList?.Arguments.Count == 2)
                    .Select(trait => new TestTrait(Literal(trait.ArgumentList!.Arguments[0].Expression), Literal(trait.ArgumentList.Arguments[1].Expression)))
                    .ToList();
                // Only the named form Skip = ... is read; a null result means the test is not
                // skipped.
                var skip = attribute.ArgumentList?.Arguments
                    .FirstOrDefault(argument => argument.NameEquals?.Name.Identifier.Text == "Skip")?.Expression;

                tests.Add(new DiscoveredTest(
                    string.Join(".", names),
                    AttributeName(attribute) == "Theory",
                    traits,
                    file,
                    method.Identifier.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                    skip is null ? null : Literal(skip)));
            }
        }
        return tests;
    }

    /// [Fact], [FactAttribute] and [Xunit.Fact] all give "Fact".
    private static string AttributeName(AttributeSyntax attribute)
    {
        var name = attribute.Name switch
        {
            QualifiedNameSyntax qualified => qualified.Right.Identifier.Text,
            AliasQualifiedNameSyntax alias => alias.Name.Identifier.Text,
            SimpleNameSyntax simple => simple.Identifier.Text,
            _ => attribute.Name.ToString(),
        };
        // Example: FactAttribute becomes Fact, while Fact and Xunit.Fact already give Fact before
        // this step.
        return name.EndsWith("Attribute", StringComparison.Ordinal) ? name[..^"Attribute".Length] : name;
    }

    /// <summary>
    /// A literal yields its value without quotes; any other expression, such as a constant or
    /// nameof, comes back as its source text.
    /// </summary>
    private static string Literal(ExpressionSyntax expression) =>
        expression is LiteralExpressionSyntax literal ? literal.Token.ValueText : expression.ToString();

    /// <summary>
    /// Drops any file that has a folder named bin or obj anywhere in its path relative to the
    /// project folder. The name comparison is case-sensitive.
    /// </summary>
    internal static IEnumerable<string> SourceFiles(string directory) =>
        Directory.EnumerateFiles(directory, "*.cs", SearchOption.AllDirectories)
            .Where(file => !Path.GetRelativePath(directory, file).Split(Path.DirectorySeparatorChar)
                .Any(part => part is "bin" or "obj"));
}

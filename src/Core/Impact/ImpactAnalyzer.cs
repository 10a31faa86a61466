/*
 * Builds an impact map by static analysis of one Roslyn compilation. Each source type gets edges
 * to the source types its declaration names, and base types and interfaces get edges to the types
 * deriving from them. Test methods are found by attribute name. Each test starts from the types
 * named in its body and in its class's non-test members, and a depth-first walk over the edges
 * collects everything reachable. Only types declared in source are tracked; referenced assemblies
 * serve only to bind names.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace TestBench.Core.Impact;

/// Maps tests to the source types they can reach, from one Roslyn compilation.
public sealed class ImpactAnalyzer
{
    /// <summary>
    /// Each entry is matched against the last segment of an attribute name, with or without the
    /// Attribute suffix.
    /// </summary>
    private static readonly string[] TestAttributes = ["Fact", "Theory", "Test", "TestCase", "TestMethod"];

    private static readonly SymbolDisplayFormat TypeFormat =
        new(typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces);

    private readonly CSharpCompilation compilation;

    private ImpactAnalyzer(CSharpCompilation compilation) => this.compilation = compilation;

    /// <summary>
    /// Each file is parsed with its path, which BuildMap later records in TypeFiles.
    /// </summary>
    public static ImpactAnalyzer Create(IEnumerable<string> sourceFiles, IEnumerable<string> referenceAssemblies) =>
        new(CSharpCompilation.Create("TestBenchImpact",
            sourceFiles.Select(file => CSharpSyntaxTree.ParseText(File.ReadAllText(file), path: file)),
            referenceAssemblies.Select(file => MetadataReference.CreateFromFile(file)),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)));

    public ImpactMap BuildMap()
    {
        var map = new ImpactMap();
        // An edge from a type to each type it reaches; a base class or interface also reaches what derives from it.
        var edges = new Dictionary<string, HashSet<string>>();
        var starts = new Dictionary<string, HashSet<string>>();
        foreach (var tree in compilation.SyntaxTrees)
        {
            var model = compilation.GetSemanticModel(tree);
            // Enums are included, so they appear in TypeFiles and can be reached, but they have no
            // member list and so never hold tests.
            foreach (var declaration in tree.GetRoot().DescendantNodes().OfType<BaseTypeDeclarationSyntax>())
            {
                if (model.GetDeclaredSymbol(declaration) is not INamedTypeSymbol symbol)
                {
                    continue;
                }
                var type = symbol.ToDisplayString(TypeFormat);
                Add(map.TypeFiles, type, tree.FilePath);
                Edges(edges, type).UnionWith(NamedTypes(model, declaration));
                // Only the direct base type and interfaces are used; BaseType is null for
                // interfaces and OfType drops it. Example: Square implements IShape, so IShape
                // gets an edge to Square, and a test that reaches IShape also reaches Square.
                foreach (var parent in symbol.Interfaces.Append(symbol.BaseType).OfType<INamedTypeSymbol>().Where(IsSource))
                {
                    Edges(edges, parent.OriginalDefinition.ToDisplayString(TypeFormat)).Add(type);
                }

                var members = (declaration as TypeDeclarationSyntax)?.Members ?? [];
                var tests = members.OfType<MethodDeclarationSyntax>().Where(IsTest).ToList();
                if (tests.Count == 0)
                {
                    continue;
                }
                // A partial class with tests in several parts is added once per part, and the
                // Distinct below collapses the repeats.
                map.TestHoldingTypes.Add(type);
                // A test starts from its own method and from the class's other members, which set it up.
                var typeDeclaration = (TypeDeclarationSyntax)declaration;
                var shared = members.Except(tests).Cast<SyntaxNode>()
                    .Concat(new SyntaxNode?[] { typeDeclaration.ParameterList, typeDeclaration.BaseList }.OfType<SyntaxNode>())
                    .SelectMany(member => NamedTypes(model, member));
                foreach (var test in tests)
                {
                    // Start sets are keyed by type and method name, so overloads, or same-named
                    // tests in different partial parts, share one start set.
                    var start = starts.TryGetValue($"{type}.{test.Identifier.Text}", out var existing)
                        ? existing
                        : starts[$"{type}.{test.Identifier.Text}"] = [];
                    start.UnionWith(NamedTypes(model, test).Concat(shared));
                }
            }
        }

        // Example from the sample: AddsNumbers starts at Calculator, Calculator names IShape, and
        // IShape leads to Square. The test therefore reaches Calculator, IShape and Square, plus
        // its own class.
        foreach (var (test, start) in starts)
        {
            var reached = new HashSet<string>(start);
            var pending = new Stack<string>(start);
            while (pending.TryPop(out var type))
            {
                foreach (var next in edges.GetValueOrDefault(type) ?? [])
                {
                    if (reached.Add(next))
                    {
                        pending.Push(next);
                    }
                }
            }
            // The test's own class is listed for its file, but what the class's other tests name is not followed.
            reached.Add(test[..test.LastIndexOf('.')]);
            map.TestTypes[test] = reached.Order(StringComparer.Ordinal).ToList();
        }
        map.TestHoldingTypes = map.TestHoldingTypes.Distinct().Order(StringComparer.Ordinal).ToList();
        return map;
    }

    private static bool IsTest(MethodDeclarationSyntax method) =>
        method.AttributeLists.SelectMany(list => list.Attributes).Any(attribute =>
        {
            // Example: global::Xunit.FactAttribute splits down to FactAttribute, which matches
            // Fact.
            var name = attribute.Name.ToString().Split('.', ':')[^1];
            return TestAttributes.Any(test => name == test || name == test + "Attribute");
        });

    /// The source types that the names inside a node bind to: the type itself, or a member's containing type.
    private static IEnumerable<string> NamedTypes(SemanticModel model, SyntaxNode node) =>
        node.DescendantNodesAndSelf().OfType<SimpleNameSyntax>()
            .Select(name => model.GetSymbolInfo(name) is var info ? info.Symbol ?? info.CandidateSymbols.FirstOrDefault() : null)
            .Select(symbol => symbol as INamedTypeSymbol ?? symbol?.ContainingType)
            .OfType<INamedTypeSymbol>()
            .Where(IsSource)
            .Select(type => type.OriginalDefinition.ToDisplayString(TypeFormat))
            .Distinct();

    /// <summary>
    /// True for a type with at least one source location, which leaves out types from reference
    /// assemblies.
    /// </summary>
    private static bool IsSource(INamedTypeSymbol type) => type.Locations.Any(location => location.IsInSource);

    private static HashSet<string> Edges(Dictionary<string, HashSet<string>> edges, string type) =>
        edges.TryGetValue(type, out var set) ? set : edges[type] = [];

    private static void Add(Dictionary<string, List<string>> map, string key, string value)
    {
        // Each file is stored once per type, while a partial type declared across several files
        // keeps one entry per file.
        var list = map.TryGetValue(key, out var existing) ? existing : map[key] = [];
        if (!list.Contains(value))
        {
            list.Add(value);
        }
    }
}

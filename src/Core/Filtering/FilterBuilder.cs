/*
 * Builds a dotnet test filter that selects tests by exact fully qualified name, with alternatives
 * joined by the pipe character.
 */
using System.Text;

namespace TestBench.Core.Filtering;

public static class FilterBuilder
{
    private const string SpecialCharacters = @"\()&|=!~";

    /// FullyQualifiedName=A|FullyQualifiedName=B. VSTest matches a theory's method name against every data row.
    public static string FromFullyQualifiedNames(IEnumerable<string> names) =>
        string.Join("|", names.Select(name => "FullyQualifiedName=" + Escape(name)));

    /// <summary>
    /// Each special character is preceded by a backslash, so A(b) becomes A\(b\) and is not read as
    /// filter grouping.
    /// </summary>
    private static string Escape(string value)
    {
        var escaped = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (SpecialCharacters.Contains(character))
            {
                escaped.Append('\\');
            }
            escaped.Append(character);
        }
        return escaped.ToString();
    }
}

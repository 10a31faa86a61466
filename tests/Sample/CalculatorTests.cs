/*
 * Sample xUnit tests with class and method traits. They cover a passing fact, a theory with two
 * rows, a test that writes output, a fact whose assertion fails because 1 + 1 is 2, and a skipped
 * test.
 */
using Xunit;
using Xunit.Abstractions;

namespace Sample;

[Trait("Area", "Math")]
public class CalculatorTests(ITestOutputHelper output)
{
    [Fact]
    [Trait("Speed", "Fast")]
    public void AddsNumbers() => Assert.Equal(5, Calculator.Add(2, 3));

    [Theory]
    [InlineData(1, 2, 3)]
    [InlineData(2, 3, 5)]
    public void AddsRows(int a, int b, int sum) => Assert.Equal(sum, Calculator.Add(a, b));

    [Fact]
    public void PrintsArea()
    {
        var area = Calculator.TotalArea([new Square(2)]);
        output.WriteLine($"area: {area}");
        Assert.Equal(4, area);
    }

    [Fact]
    public void FailsOnPurpose()
    {
        output.WriteLine("adding 1 and 1");
        Assert.Equal(1, Calculator.Add(1, 1));
    }

    [Fact(Skip = "kept for later")]
    public void SkippedForNow() => Assert.True(false);
}

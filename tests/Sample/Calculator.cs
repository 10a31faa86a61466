/*
 * Sample code under test, where Square implements IShape and so gives the impact analyzer an
 * interface edge to follow.
 */
namespace Sample;

public interface IShape
{
    double Area();
}

public sealed class Square(double side) : IShape
{
    public double Area() => side * side;
}

public static class Calculator
{
    public static int Add(int a, int b) => a + b;

    public static double TotalArea(IEnumerable<IShape> shapes) => shapes.Sum(shape => shape.Area());
}

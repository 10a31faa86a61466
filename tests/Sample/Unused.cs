namespace Sample;

/// No test reaches this type.
public sealed class Unused
{
    public string Name => "unused";
}

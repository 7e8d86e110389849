// Stands in for the SDM flow engine's parameter metadata (SDM.Flow.Abstractions.Metadata): marks the
// node properties the editor (here: the host's Name=Value arguments) sets.
namespace SDM.Flow.Abstractions.Metadata;

public enum ParamKind
{
    Enum,
    Select,
    Picker
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamAttribute : Attribute
{
    public string Label { get; set; } = string.Empty;

    public string Group { get; set; } = string.Empty;

    public int Order { get; set; }

    public bool Required { get; set; }

    public ParamKind Kind { get; set; }
}

[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public sealed class ParamOptionAttribute : Attribute
{
    public ParamOptionAttribute(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }

    public string Label { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamRangeAttribute : Attribute
{
    public ParamRangeAttribute(double min, double max)
    {
        Min = min;
        Max = max;
    }

    public double Min { get; }

    public double Max { get; }

    public double Step { get; set; }

    public string? Unit { get; set; }
}

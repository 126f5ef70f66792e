namespace Oblatix.ManicTime.Shared;

/// <summary>A sequence value that marks a point in a timeline's updates.</summary>
public record RandomSequence(long Value)
{
    public string Format() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

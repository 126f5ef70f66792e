namespace Oblatix.ManicTime.Server;

/// <summary>A named value of a query; the query names it with '@'.</summary>
public record Parameter(string Name, object? Value);

using System.Reflection;

namespace Oblatix.ManicTime.Shared;

public static class MainAssembly
{
    /// <summary>The server's own assembly, whose folder is the working folder at start.</summary>
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}

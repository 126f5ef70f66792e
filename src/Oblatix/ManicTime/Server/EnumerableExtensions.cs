/*
 * Adds a null-or-empty check for lists, and NotNullWhen tells the compiler the list is non-null
 * whenever false is returned.
 */
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server;

public static class EnumerableExtensions
{
    public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this System.Collections.Generic.IList<T>? collection)
    {
        return collection == null || collection.Count == 0;
    }
}

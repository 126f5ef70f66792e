namespace Oblatix.ManicTime.Shared.Helpers;

public static class CollectionExtensions
{
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
            list.Remove(item);
    }

    /// <summary>Both null, or both holding the same items in the same order.</summary>
    public static bool NullableSequenceEqual<T>(this IEnumerable<T>? first, IEnumerable<T>? second) =>
        first == null ? second == null : second != null && first.SequenceEqual(second);
}

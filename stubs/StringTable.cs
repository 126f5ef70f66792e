// Stand-in: the code's own hidden strings can't be had here. Every id gives the same marker text;
// nothing is decoded, and no string the real table holds is put in its place.
internal static class StringTable
{
    public static string yyu(int id) => "[hidden string]";
}

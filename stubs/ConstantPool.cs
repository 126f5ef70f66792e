// Stand-in: the code's own hidden numbers can't be had here. Every id gives its own index;
// nothing is decoded, and no number the real pool holds is put in its place.
internal static class ConstantPool
{
    public static int yza(int id) => id;
}

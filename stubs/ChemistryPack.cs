// Stand-in for the published chemistry reference pack that ValidateCross names by its SHA-256.
// Its rows are not that data, which is not in the source and can't be had here: 4096 rows of 6
// descriptors, row r at [r*6 .. r*6+5], drawn with the program's world generator
// (s * 1664525 + 1013904223), each within -4096..4096 as Validate accepts for compound rows.
static class ChemistryPack
{
    internal static readonly int[] Features = Pack();
    static int[] Pack()
    {
        int[] f = new int[4096 * 6]; uint s = 0;
        for (int i = 0; i < f.Length; i++) { s = unchecked(s * 1664525u + 1013904223u); f[i] = (int)(s % 8193u) - 4096; }
        return f;
    }
}

/*
 * Each GPU thread derives one seven-int record from a seed by stepping a linear congruential
 * generator and writes it into a flat buffer. The thread's global index (thread id plus offset
 * plus partitionOffset) fixes where in the random stream its record starts, while the output slot
 * uses only thread id plus offset.
 */
using ComputeSharp;

[ThreadGroupSize(DefaultThreadGroupSizes.X)]
[GeneratedComputeShaderDescriptor]
internal readonly partial struct WorldKernel : IComputeShader
{
    readonly ReadWriteBuffer<int> rows;
    readonly int seed;
    readonly int revision;
    readonly int partitionOffset;
    readonly int offset;

    public WorldKernel(ReadWriteBuffer<int> rows, int seed, int revision, int partitionOffset, int offset)
    {
        this.rows = rows;
        this.seed = seed;
        this.revision = revision;
        this.partitionOffset = partitionOffset;
        this.offset = offset;
    }

    public void Execute()
    {
        var local = ThreadIds.X + offset;
        var index = local + partitionOffset;
        var tile = (revision - 1) % 16;
        uint value = (uint)seed;

        // Skips every draw used by earlier records: 5 per record when tile is below 4, otherwise 6
        // including the biome draw, so index 3 with tile 2 skips 15 steps.
        for (int i = 0; i < index * (tile < 4 ? 5 : 6); i++)
        {
            value = value * 1664525u + 1013904223u;
        }

        value = value * 1664525u + 1013904223u;
        int orchard = 4 + (int)(value % 5);
        value = value * 1664525u + 1013904223u;
        int civic = 3 + (int)(value % 3);
        value = value * 1664525u + 1013904223u;
        int elevation = 2 + (int)(value % 5);
        value = value * 1664525u + 1013904223u;
        int exposure = (int)(value % 4);
        // For example, orchard 6, civic 4, elevation 4 with tile below 4 and exposure 2 scores 1080,
        // the maximum.
        int score = 1000 - Hlsl.Abs(orchard - 6) * 25 - Hlsl.Abs(civic - 4) * 20 - Hlsl.Abs(elevation - (tile < 4 ? 4 : 3)) * 15 + (exposure == 2 ? 80 : 0);
        int biome = 0;

        if (tile >= 4)
        {
            value = value * 1664525u + 1013904223u;
            biome = (int)(value % 4);
        }

        value = value * 1664525u + 1013904223u;
        // Seven ints per record, so rows must hold 7 × (largest local + 1) values.
        var row = local * 7;
        rows[row] = orchard;
        rows[row + 1] = civic;
        rows[row + 2] = elevation;
        rows[row + 3] = exposure;
        rows[row + 4] = biome;
        rows[row + 5] = (int)(value % 3);
        rows[row + 6] = score;
    }
}

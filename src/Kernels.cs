/*
 * Three GPU compute shaders over int buffers. Two of them index by thread id plus an offset, so a
 * dispatch can fill a slice of a larger buffer. The comparison shader runs one serial loop over
 * the whole input and writes five totals. The world shader builds seven values per element from a
 * seed with a chain of random draws.
 */
using ComputeSharp;

[ThreadGroupSize(DefaultThreadGroupSizes.X)]
internal readonly partial struct SquareKernel(
    ReadOnlyBuffer<int> input,
    ReadWriteBuffer<int> output,
    int offset)
    : IComputeShader
{
    public void Execute()
    {
        // The offset moves each thread to a slice: offset 1024 makes thread 0 read and write index
        // 1024.
        var index = ThreadIds.X + offset;
        output[index] = input[index] * input[index];
    }
}

[ThreadGroupSize(DefaultThreadGroupSizes.X)]
internal readonly partial struct ComparisonKernel(
    ReadOnlyBuffer<int> input,
    ReadOnlyBuffer<int> benchmark,
    ReadWriteBuffer<int> output,
    int count,
    int sign)
    : IComputeShader
{
    public void Execute()
    {
        var sum = 0;
        // Starting values cap the range, so inputs above 10000 never lower min and all-negative
        // inputs leave max at 0.
        var min = 10000;
        var max = 0;
        var wins = 0;
        var ties = 0;
        for (var index = 0; index < count; index++)
        {
            var value = input[index];
            sum += value;
            min = Hlsl.Min(min, value);
            max = Hlsl.Max(max, value);
            // Sign sets the direction: 1 counts values above the benchmark and -1 counts values
            // below it. Equal values count only as ties.
            if (sign * (value - benchmark[index]) > 0)
            {
                wins += 1;
            }

            if (value == benchmark[index])
            {
                ties += 1;
            }
        }

        // Each thread runs the full loop and writes the same five totals.
        output[0] = sum;
        output[1] = min;
        output[2] = max;
        output[3] = wins;
        output[4] = ties;
    }
}

[ThreadGroupSize(DefaultThreadGroupSizes.X)]
internal readonly partial struct LargeWorldKernel(
    ReadWriteBuffer<int> output,
    int seed,
    int baseTile,
    int partitionOffset,
    int offset)
    : IComputeShader
{
    public void Execute()
    {
        var local = ThreadIds.X + offset;
        // Local picks the output slot, while i is the global position that drives the tile and the
        // draws.
        var i = local + partitionOffset;
        // Tile steps every 16384 elements and wraps at 16: baseTile 3 and i 20000 give tile 4.
        var tile = (baseTile + i / 16384) % 16;
        var generator = unchecked((uint)((i + 1) * 747796405) ^ (uint)seed);
        generator = unchecked(generator * 1664525 + 1013904223);
        var orchard = 4000 + (int)(generator % 4001);
        generator = unchecked(generator * 1664525 + 1013904223);
        var civic = 3000 + (int)(generator % 2001);
        generator = unchecked(generator * 1664525 + 1013904223);
        var elevation = 2000 + (int)(generator % 4001);
        generator = unchecked(generator * 1664525 + 1013904223);
        var exposure = (int)(generator % 4);
        var biome = 0;
        // Tiles 4 and above take one extra draw, so the variant draw for them comes from a later
        // step in the sequence than for tiles 0 to 3.
        if (tile >= 4)
        {
            generator = unchecked(generator * 1664525 + 1013904223);
            biome = (int)(generator % 4);
        }

        generator = unchecked(generator * 1664525 + 1013904223);
        var variant = (int)(generator % 3);
        // Example: orchard 6000, civic 4000, elevation 4000 on tile 2 and exposure 2 score
        // 10160000.
        var score = 10000000
            - Hlsl.Abs(orchard - 6000) * 100
            - Hlsl.Abs(civic - 4000) * 120
            - Hlsl.Abs(elevation - (tile < 4 ? 4000 : 3000)) * 80
            + (exposure == 2 ? 160000 : 0);
        output[local * 7 + 0] = orchard;
        output[local * 7 + 1] = civic;
        output[local * 7 + 2] = elevation;
        output[local * 7 + 3] = exposure;
        output[local * 7 + 4] = biome;
        output[local * 7 + 5] = variant;
        output[local * 7 + 6] = score;
    }
}

/*
 * Runs the built Native program end to end. Each test starts it as a child process through Run,
 * writes one JSON request per line to its standard input and parses one JSON reply per line from
 * its standard output. Task fixtures are raw JSON constants that Solve wraps in solve requests, so
 * each expected value can be traced by hand from the numbers inside them. The tests cover the
 * info, activity, telemetry and check-gpus actions, every task kind, error replies and the
 * line-length limit. Through reflection, they also check that Program's Gpu method serialises to
 * the same JSON as its Cpu method.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ComputeSharp;
using Xunit;

public class NativeTests
{
    /// <summary>
    /// H and H2 are two distinct 64-digit hex values that fill the id and hash fields; results echo
    /// them back, as in sourceHash and reviewId.
    /// </summary>
    const string H = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    const string H2 = "fedcba9876543210fedcba9876543210fedcba9876543210fedcba9876543210";
    /// <summary>
    /// The Cross task must carry this value as its referenceHash, and its expected distances are
    /// worked out from ChemistryPack.Features.
    /// </summary>
    const string Pack = "4d1367a325e7ab25300f85ef1ab81b0b285e16bb6ba7c59277bc58bc635dfbfe";
    const string World = """{"kind":"game-world-v1","revision":5,"seed":42}""";
    /// <summary>
    /// Four tiles of 16384 candidates each, so the reply reports 4 * 16384 = 65536 comparisons.
    /// </summary>
    const string WorldBatch = $$"""{"kind":"game-world-batch-v2","revision":3,"seed":42,"tiles":4,"candidatesPerTile":16384,"sourceHash":"{{H}}"}""";
    /// <summary>
    /// Used only in the GPU-against-CPU test, where its 4 * 262144 candidates are compared through
    /// both paths.
    /// </summary>
    const string WorldSearch = $$"""{"kind":"game-world-search-v3","revision":15,"seed":7,"tiles":4,"candidatesPerTile":262144,"sourceHash":"{{H}}"}""";
    /// <summary>
    /// The values are chosen so that each nearest neighbour is unique, and CID4 sits on the -4096
    /// and 4096 ends of the range a compound row accepts.
    /// </summary>
    const string Compounds = $$"""{"kind":"medicine-reference-v2","domain":"medicine-reference-analysis","taskId":"{{H}}","referenceHash":"{{H}}","compounds":[{"id":"CID1","features":[1,2,3,4,5,6]},{"id":"CID2","features":[1,2,3,4,5,9]},{"id":"CID3","features":[100,2,3,4,5,6]},{"id":"CID4","features":[-4096,0,0,0,0,4096]}]}""";
    /// <summary>
    /// leftOffset and rightOffset pick two disjoint blocks of 256 pack rows: rows 256..511 on the
    /// left and 512..767 on the right.
    /// </summary>
    const string Cross = $$"""{"kind":"medicine-reference-cross-v3","domain":"medicine-reference-analysis","taskId":"{{H}}","referenceHash":"{{Pack}}","leftOffset":256,"rightOffset":512,"rightCount":256}""";
    const string Statistics = $$"""{"kind":"research-statistics-v1","domain":"physics-in-silico","reviewId":"{{H}}","values":[1,2,3]}""";
    const string Comparison = $$"""{"kind":"research-comparison-v1","domain":"physics-in-silico","reviewId":"{{H}}","referenceHash":"{{H}}","direction":"higher","candidates":[{"id":"a","role":"candidate","values":[1,2,5,9]},{"id":"b","role":"benchmark","values":[5,5,5,5]},{"id":"c","role":"candidate","values":[6,6,6,5]}]}""";
    const string Lower = $$"""{"kind":"research-comparison-v1","domain":"medicine-in-silico","reviewId":"{{H2}}","referenceHash":"{{H}}","direction":"lower","candidates":[{"id":"a","role":"candidate","values":[1,9]},{"id":"b","role":"benchmark","values":[3,3]}]}""";
    /// <summary>
    /// A Statistics member followed by a lower-is-better comparison, so the order of the results
    /// shows which member each one answers.
    /// </summary>
    const string Batch = $$"""{"kind":"research-batch-v2","tasks":[{{Statistics}},{{Lower}}]}""";
    const string Quadratic = """{"kind":"quadratic-benchmark-v1","samples":100,"seed":7}""";

    /// <summary>
    /// gpuLevel is spliced in as a raw JSON token, not a string, so the caller can pass "101" or
    /// "0.2" as numbers; gpuIndex -1 and two threads are fixed for every solve.
    /// </summary>
    static string Solve(string task, string gpuLevel = "0") => $$"""{"action":"solve","threads":2,"gpuLevel":{{gpuLevel}},"gpuIndex":-1,"task":{{task}}}""";

    /// <summary>Starts the built program, writes each line to its standard input and reads its replies.</summary>
    static (JsonNode[] Replies, string Errors, int ExitCode) Run(string[] lines, params string[] args)
    {
        ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Native.dll")); foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start)!;
        // Both output streams are drained before any input is written, so the child cannot block
        // on a full stdout or stderr pipe while the test is still writing.
        Task<string> output = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
        // The program may end before it has read everything, as it does on an overlong line.
        try { foreach (string line in lines) process.StandardInput.Write(line + "\n"); process.StandardInput.Close(); } catch (IOException) { }
        process.WaitForExit();
        // Each non-empty stdout line must parse as one JSON document, so a reply that spans
        // several lines or prints non-JSON text fails here.
        return ([.. output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!)], errors.Result, process.ExitCode);
    }
    /// <summary>
    /// Assert.Single makes every one-request helper also check that exactly one reply line came
    /// back.
    /// </summary>
    static JsonNode Reply(string line) => Assert.Single(Run([line]).Replies);
    static JsonNode Result(string task) => Reply(Solve(task))["result"]!;
    /// <summary>
    /// Numbers such as the tile fields may arrive as doubles, so they are read as double and
    /// rounded to the nearest int.
    /// </summary>
    static int Int(JsonNode node, string name) => (int)Math.Round((double)node[name]!);

    [Fact]
    public void InfoReportsThisMachineAndThePortableRuntime()
    {
        JsonNode info = Reply("""{"action":"info"}""");
        Assert.Equal(Environment.ProcessorCount, (int)info["logicalCores"]!);
        Assert.Equal("Native .NET 10 / portable CPU", (string)info["runtime"]!);
        Assert.Equal(1, (int)info["protocolVersion"]!);
        Assert.Empty(info["gpus"]!.AsArray());
        Assert.StartsWith("Native GPU task checks are unavailable", (string)info["gpuError"]!);
        Assert.True((long)info["physicalMemoryBytes"]! > 0);
    }

    [Fact]
    public void ActivityHasNoForegroundAppOrIdleTimeOnLinux()
    {
        JsonNode activity = Reply("""{"action":"activity"}""");
        Assert.Equal("", (string)activity["activeApp"]!);
        Assert.Null(activity["idleMs"]);
    }

    [Fact]
    public void TelemetryMeasuresTheIntervalSinceTheLastSample()
    {
        JsonNode[] samples = Run(["""{"action":"telemetry"}""", """{"action":"telemetry"}"""]).Replies;
        Assert.Equal(2, samples.Length);
        // The first sample has nothing to compare with; the second counts from the first.
        Assert.Equal(0, (long)samples[0]["intervalMs"]!); Assert.Null(samples[0]["cpuUtilizationPercent"]);
        Assert.Equal((long)samples[1]["sampledAtMs"]! - (long)samples[0]["sampledAtMs"]!, (long)samples[1]["intervalMs"]!);
        Assert.Equal("Linux procfs", (string)samples[1]["source"]!);
        Assert.True((long)samples[1]["availableMemoryBytes"]! > 0);
    }

    [Fact]
    public void CheckGpusAdmitsNoAdapterOnLinux()
    {
        JsonNode report = Reply("""{"action":"check-gpus"}""");
        Assert.Empty(report["adapters"]!.AsArray());
        Assert.False((bool)report["combined"]!);
        Assert.StartsWith("Native GPU task checks are unavailable", (string)report["error"]!);
    }

    [Fact]
    public void WorldAnswersTheBestRowOfTheRevisionsTile()
    {
        JsonNode reply = Reply(Solve(World)), result = reply["result"]!, tile = result["tile"]!;
        Assert.Equal(32, (int)result["comparisons"]!); Assert.Equal("Native CPU · up to 2 threads", (string)reply["algorithmEngine"]!);
        // Revision 5 is tile 4: column 0, row 1, where the elevation target is 3.
        Assert.Equal(4, Int(tile, "tile")); Assert.Equal(-67, Int(tile, "altitude")); Assert.Equal(34, Int(tile, "acreage"));
        // The score is recomputed from the reply's own fields: 1000 minus 25, 20 and 15 per unit
        // of distance from targets 6, 4 and 3, plus 80 when exposureBand is 2.
        Assert.Equal(1000 - Math.Abs(Int(tile, "orchardFraction") - 6) * 25 - Math.Abs(Int(tile, "civicFraction") - 4) * 20 - Math.Abs(Int(tile, "elevationFraction") - 3) * 15 + (Int(tile, "exposureBand") == 2 ? 80 : 0), Int(tile, "score"));
    }

    [Fact]
    public void WorldBatchAnswersTheBestCandidateOfEachOfFourTiles()
    {
        JsonNode result = Result(WorldBatch);
        Assert.Equal(65536, (int)result["comparisons"]!); Assert.Equal(H, (string)result["sourceHash"]!);
        JsonArray tiles = result["tiles"]!.AsArray(); Assert.Equal(4, tiles.Count);
        for (int i = 0; i < 4; i++)
        {
            JsonNode tile = tiles[i]!; int index = 2 + i;
            Assert.Equal(3 + i, Int(tile, "revision")); Assert.Equal(index, Int(tile, "tile"));
            // Revision 3 + i is tile index 2 + i. For index 2 that gives altitude -67 + 2 * 14 =
            // -39 and acreage 26 + 0 * 8 = 26; for index 4 it gives -67 and 34, as in the
            // single-world test.
            Assert.Equal(-67 + index % 4 * 14, Int(tile, "altitude")); Assert.Equal(26 + index / 4 * 8, Int(tile, "acreage"));
            int Milli(string name) => (int)Math.Round((double)tile[name]! * 1000);
            // The same scoring scale, in thousandths: the elevation target is 4 below tile index 4
            // and 3 from there on, and the exposure bonus is 160000.
            Assert.Equal(10000000 - Math.Abs(Milli("orchardFraction") - 6000) * 100 - Math.Abs(Milli("civicFraction") - 4000) * 120 - Math.Abs(Milli("elevationFraction") - (index < 4 ? 4000 : 3000)) * 80 + (Int(tile, "exposureBand") == 2 ? 160000 : 0), Int(tile, "score"));
        }
        Assert.Equal("research-pavilion", (string)tiles[0]!["biome"]!);
    }

    [Fact]
    public void CompoundsAnswerTheirNearestOtherCompound()
    {
        JsonNode result = Result(Compounds);
        // Four compounds, each measured against the other three: 4 * 3 = 12.
        Assert.Equal(12, (int)result["comparisons"]!);
        // Distances are squared Euclidean. CID3 to CID1 differs only in the first feature, so (100
        // - 1)^2 = 9801. CID4 is nearer CID2 than CID1 because its last term is (4096 - 9)^2
        // rather than (4096 - 6)^2.
        string[] expected = ["CID1 CID2 9", "CID2 CID1 9", "CID3 CID1 9801", "CID4 CID2 " + (4097 * 4097 + 4 + 9 + 16 + 25 + 4087 * 4087)];
        Assert.Equal(expected, result["results"]!.AsArray().Select(r => $"{r!["id"]} {r["neighbourId"]} {r["distance"]}"));
    }

    [Fact]
    public void CrossReferenceAnswersEachSidesNearestRowOfThePack()
    {
        JsonNode result = Result(Cross);
        JsonArray left = result["left"]!.AsArray(), right = result["right"]!.AsArray();
        // Every left row is compared with every right row once: 256 * 256 = 65536.
        Assert.Equal(256, left.Count); Assert.Equal(256, right.Count); Assert.Equal(65536, (int)result["comparisons"]!);
        // Pack values lie in -4096..4096, so a squared difference is at most 8192^2 and six of
        // them stay below int.MaxValue.
        int Distance(int a, int b) => Enumerable.Range(0, 6).Sum(k => (ChemistryPack.Features[a * 6 + k] - ChemistryPack.Features[b * 6 + k]) * (ChemistryPack.Features[a * 6 + k] - ChemistryPack.Features[b * 6 + k]));
        foreach (int row in new[] { 0, 97, 255 })
        {
            // Left rows start at pack row 256 and right rows at 512.
            (int index, int distance) = ((int)left[row]![0]!, (int)left[row]![1]!);
            Assert.Equal(Distance(256 + row, 512 + index), distance);
            // The index is checked only against its own distance and against the minimum over the
            // other block, so any tie-breaking order among equal distances passes.
            Assert.Equal(distance, Enumerable.Range(512, 256).Min(other => Distance(256 + row, other)));
            (index, distance) = ((int)right[row]![0]!, (int)right[row]![1]!);
            Assert.Equal(Distance(512 + row, 256 + index), distance);
            Assert.Equal(distance, Enumerable.Range(256, 256).Min(other => Distance(512 + row, other)));
        }
        // Moving the right block to start at 256 makes it cover the same rows as the left block,
        // and the program rejects those bounds.
        JsonNode error = Reply(Solve(Cross.Replace("\"rightOffset\":512", "\"rightOffset\":256")));
        Assert.Equal("Invalid or unsupported native task: Invalid cross-reference bounds", (string)error["error"]!);
    }

    [Fact]
    public void StatisticsAnswerCountSumAndSumOfSquares()
    {
        JsonNode result = Result(Statistics);
        Assert.Equal([3, 6, 14, H], new object[] { (int)result["count"]!, (int)result["sum"]!, (int)result["sumOfSquares"]!, (string)result["reviewId"]! });
    }

    [Fact]
    public void ComparisonRanksByMeanAndCountsPairwiseWins()
    {
        JsonNode result = Result(Comparison);
        // Means: c 5.75, b 5, a 4.25, so the best candidate c beats the benchmark.
        Assert.Equal(["c", "b", "a"], result["rows"]!.AsArray().Select(r => (string)r!["id"]!));
        Assert.Equal("c", (string)result["candidateId"]!); Assert.True((bool)result["candidateWins"]!);
        // a against 5,5,5,5: one win (9), one tie (5), two benchmark wins (1, 2); c: three wins, one tie.
        Assert.Equal(["a 1 2 4", "c 3 0 4"], result["pairwise"]!.AsArray().Select(p => $"{p!["id"]} {p["candidateWins"]} {p["benchmarkWins"]} {p["pairs"]}"));
    }

    [Fact]
    public void ResearchBatchAnswersEachMemberInOrder()
    {
        JsonArray results = Result(Batch)["results"]!.AsArray();
        Assert.Equal(14, (int)results[0]!["sumOfSquares"]!);
        // Lower is better: a wins on 1 and loses on 9, and its mean 5 ranks behind the benchmark's 3.
        Assert.Equal("lower", (string)results[1]!["direction"]!);
        Assert.Equal(["b", "a"], results[1]!["rows"]!.AsArray().Select(r => (string)r!["id"]!));
        Assert.Equal("1 1", $"{results[1]!["pairwise"]![0]!["candidateWins"]} {results[1]!["pairwise"]![0]!["benchmarkWins"]}");
    }

    [Fact]
    public void QuadraticBenchmarkAnswersItsChecksum()
    {
        JsonNode result = Result(Quadratic);
        // Each sample i gives ((i + seed) % 997)^2 with seed 7; for these 100 samples i + 7 stays
        // below 997, so the modulo leaves every term unchanged.
        Assert.Equal(Enumerable.Range(0, 100).Sum(i => (long)((i + 7) % 997) * ((i + 7) % 997)), (long)result["checksum"]!);
        Assert.Equal(100, (int)result["samples"]!);
    }

    [Fact]
    public void ErrorsAnswerOneLineEachAndDiagnosticsGoToStandardError()
    {
        // In order: unparsable JSON, an unknown action, seed 65536, an extra property, a batch
        // with two Statistics members, candidate c with three values against the benchmark's four,
        // gpuLevel 101 and gpuLevel 0.2.
        string[] requests = ["{not json", """{"action":"mine"}""", Solve(World.Replace("42", "65536")), Solve(Statistics.Replace("}", ",\"extra\":1}")),
            Solve(Batch.Replace(Lower, Statistics)), Solve(Comparison.Replace("[6,6,6,5]", "[6,6,6]")), Solve(Quadratic, "101"), Solve(Quadratic, "0.2")];
        (JsonNode[] replies, string errors, int exitCode) = Run(requests, "--diagnostics");
        // Bad requests get error replies and do not end the process, which still exits with 0.
        Assert.Equal(0, exitCode);
        string[] expected = ["Integer out of range", "Invalid task schema", "Unsupported or duplicate batch member", "Paired arrays must have equal lengths", "GPU utilisation must be a finite percentage from 0 to 100"];
        Assert.Equal(requests.Length, replies.Length);
        Assert.All(replies, reply => Assert.StartsWith("Invalid or unsupported native task: ", (string)reply["error"]!));
        Assert.Equal("Invalid or unsupported native task: Unsupported native request", (string)replies[1]["error"]!);
        Assert.Equal(expected, replies[2..7].Select(reply => ((string)reply["error"]!)["Invalid or unsupported native task: ".Length..]));
        // Any level above 0, rounded up, asks for a GPU, which Linux answers with the gpuError.
        Assert.StartsWith("Invalid or unsupported native task: Native GPU task checks are unavailable", (string)replies[7]["error"]!);
        string[] diagnostics = errors.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // With --diagnostics, every failed request writes exactly one line to standard error.
        Assert.Equal(requests.Length, diagnostics.Length);
        Assert.StartsWith("InvalidOperationException: Unsupported native request", diagnostics[1]);
        // Without the flag, the same failing request writes nothing to standard error.
        Assert.Empty(Run(["""{"action":"mine"}"""]).Errors);
    }

    [Fact]
    public void ALineOver65536CharactersEndsTheProcessWithExitCode2()
    {
        (JsonNode[] replies, _, int exitCode) = Run(["""{"action":"activity"}""", new string(' ', 65537), """{"action":"info"}"""]);
        // The 65537-character line ends the process before the info request after it is answered,
        // so only the activity reply arrives.
        Assert.Equal(2, exitCode);
        Assert.Single(replies);
        (replies, _, exitCode) = Run([new string(' ', 65536 - 17) + """{"action":"info"}"""]);
        // The 17-character info request padded to exactly 65536 characters is still accepted, so
        // the limit is inclusive, and leading whitespace does not stop the line from parsing.
        Assert.Equal(0, exitCode); Assert.Single(replies);
    }

    [Fact]
    public void GpuKernelsGiveTheSameJsonAsTheirCpuTwins()
    {
        // Cpu and Gpu are non-public static methods of Program, so they are reached by reflection
        // through the assembly that holds GpuPartitions.
        Type program = typeof(GpuPartitions).Assembly.GetType("Program")!;
        MethodInfo cpu = program.GetMethod("Cpu", BindingFlags.NonPublic | BindingFlags.Static)!, gpu = program.GetMethod("Gpu", BindingFlags.NonPublic | BindingFlags.Static)!;
        JsonSerializerOptions json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        // The software adapter is the only device listed; it is reused for the three-device case.
        GraphicsDevice software = GraphicsDevice.QueryDevices(_ => true).Single();
        foreach (string task in new[] { World, WorldBatch, WorldSearch, Compounds, Cross, Statistics, Comparison, Batch, Quadratic })
        {
            using JsonDocument document = JsonDocument.Parse(task);
            // The CPU result with two threads is the reference; serialising with camelCase
            // compares the two paths on the JSON they would produce, not on object identity.
            string expected = JsonSerializer.Serialize(cpu.Invoke(null, [document.RootElement, 2]), json);
            // Levels 1 and 99, each with one device and with three, must all give the reference
            // JSON, so the result may depend on neither the utilisation level nor the device
            // count.
            foreach (int level in new[] { 1, 99 })
                foreach (GraphicsDevice[] devices in new GraphicsDevice[][] { [software], [software, software, software] })
                    Assert.Equal(expected, JsonSerializer.Serialize(gpu.Invoke(null, [document.RootElement, devices, level]), json));
        }
    }
}

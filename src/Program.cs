/*
 * Runs as a line-oriented JSON helper. Main reads one request per stdin line, dispatches on its
 * action, and writes one camelCase JSON reply, turning exceptions into an error object. Solve
 * validates a task strictly and computes it on the CPU with Parallel loops. When a GPU level is
 * given, Solve also recomputes the task with ComputeSharp kernels spread over DirectX 12 adapters,
 * and refuses any GPU output whose serialized JSON differs from the CPU reference. LoadDevices
 * enumerates adapters once, merges duplicates through registry PCI identities and keeps only those
 * passing an integer self-test; later requests reuse the shared Devices list. Info, Activity and
 * Telemetry report hardware, foreground/idle state and PDH or procfs counters, carrying
 * telemetryAt and the PDH handles between calls.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ComputeSharp;

/// <summary>
/// All state is static and process-wide. Parallel bodies write only to distinct array slots, while
/// the dictionaries and lists are changed on the request thread.
/// </summary>
static class Program
{
    /// <summary>
    /// Maps each adapter's position in GraphicsDevice.QueryDevices enumeration to its index in
    /// Devices. A duplicate of an already kept adapter points at that adapter, while rejected or
    /// over-cap adapters get no entry.
    /// </summary>
    static readonly Dictionary<int, int> DeviceAliases = [];
    /// <summary>
    /// Physical identity of a kept device. Devices without a unique LUID or name match have no
    /// entry, so Info reports a null pciId for them.
    /// </summary>
    static readonly Dictionary<GraphicsDevice, PhysicalGpu> DevicePhysical = [];
    /// <summary>
    /// Luid is null when the driver key has no usable AdapterLuid. PciId is null when neither
    /// bus/address nor LocationInformation yielded a function-0 location.
    /// </summary>
    sealed record PhysicalGpu(string Name, string PciId, ulong? Luid);
    /// <summary>
    /// One comparison row: Count is the number of values and Sum their total, which Comparison uses
    /// to rank by mean.
    /// </summary>
    record Ranking(string Id, string Role, int Count, long Sum, int Minimum, int Maximum);
    /// <summary>
    /// Previous cumulative /proc/stat totals. PortableTelemetry needs them to turn counters into
    /// utilisation over an interval, so its first sample reports null.
    /// </summary>
    static ulong? portableCpuTotal;
    static ulong? portableCpuIdle;
    /// <summary>
    /// Shared serializer settings. CPU and GPU results are compared as strings produced with these
    /// same options, so both must serialize through this instance.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Kept adapters in the order they were accepted, at most 32. Indexes into this list are what
    /// gpuIndex and Info's sourceIndex refer to.
    /// </summary>
    static readonly List<GraphicsDevice> Devices = [];
    /// <summary>
    /// Optimal-mode cache mapping a key to whether the GPU won, both measured times, and how many
    /// requests reused the decision. Solve re-measures once Seen reaches 64.
    /// </summary>
    static readonly Dictionary<string, (bool Gpu, double CpuMs, double GpuMs, int Seen)> Optimal = [];
    /// <summary>
    /// Name and reason for each adapter that failed the self-test, reported by Info and CheckGpus.
    /// </summary>
    static readonly List<object> RejectedDevices = [];
    /// <summary>
    /// Set before enumeration starts, so LoadDevices never retries, even after an enumeration
    /// error.
    /// </summary>
    static bool devicesRead;
    /// <summary>
    /// Message explaining why GPU work is unavailable or partial; stays null when at least one
    /// adapter was kept and enumeration raised nothing.
    /// </summary>
    static string? gpuError;
    /// <summary>
    /// PDH query and counter handles opened once by Telemetry. They stay zero off Windows or when
    /// the query fails to open; Main closes the query at exit.
    /// </summary>
    static IntPtr telemetryQuery, gpuCounter, cpuCounter, vramCounter;
    static bool telemetryStarted;
    /// <summary>
    /// Unix milliseconds of the previous telemetry sample on either platform. It is zero until the
    /// first call, which makes intervalMs 0 and suppresses rate values.
    /// </summary>
    static long telemetryAt;

    /// <summary>
    /// Reads one device-node property into a 32-bit value; used only through DeviceNumber.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] static extern uint CM_Get_DevNode_Registry_PropertyW(uint device, uint property, out uint kind, out uint value, ref uint length, uint flags);

    /// <summary>
    /// Accepts only the fixed reference set: exact key set, a 64-hex taskId, and the one known
    /// domain and referenceHash. Offsets and rightCount are then range-checked so both blocks fit
    /// inside the first 4096 reference rows.
    /// </summary>
    static void ValidateCross(JsonElement t)
    {
        Keys(t, "domain,kind,leftOffset,referenceHash,rightCount,rightOffset,taskId");
        Hash(Str(t, "taskId"));
        if (Str(t, "domain") != "medicine-reference-analysis" || Str(t, "referenceHash") != "4d1367a325e7ab25300f85ef1ab81b0b285e16bb6ba7c59277bc58bc635dfbfe")
            throw new ArgumentException("Unrecognised public chemistry reference");
        int left = Integer(t.GetProperty("leftOffset"), 0, 3584), right = Integer(t.GetProperty("rightOffset"), 256, 3840), count = Integer(t.GetProperty("rightCount"), 256, 1024);
        // All three values must be multiples of 256, with the right block after the left one and
        // ending by row 4096. Left 0, right 3072, count 1024 passes; right 3328 with count 1024
        // fails because it ends at 4352. Since right exceeds left and both are multiples of 256,
        // the 256-row left block and the right block never overlap.
        if (left % 256 != 0 || right % 256 != 0 || count % 256 != 0 || right <= left || right + count > 4096) throw new ArgumentException("Invalid cross-reference bounds");
    }
    /// <summary>
    /// Number of 64-wide GPU chunks. Each of the 256 left rows scans the right block in
    /// rightCount/64 chunks, and each right row scans the 256 left rows in 4 chunks. For rightCount
    /// 256 that is 1024 + 1024 = 2048 chunks, decoded in the same order by GpuCross.
    /// </summary>
    static int CrossChunkCount(JsonElement t) => 256 * (t.GetProperty("rightCount").GetInt32() / 64) + t.GetProperty("rightCount").GetInt32() * 4;
    static int[] CrossFeatures(JsonElement t)
    {
        // Packs the 256 left rows at indexes 0..255 and the right rows from 256 onward, 6
        // descriptors each; 1536 is 256 * 6, the fixed left block size.
        int count = t.GetProperty("rightCount").GetInt32(), length = (256 + count) * 6; int[] f = new int[length];
        Array.Copy(ChemistryPack.Features, t.GetProperty("leftOffset").GetInt32() * 6, f, 0, 1536);
        Array.Copy(ChemistryPack.Features, t.GetProperty("rightOffset").GetInt32() * 6, f, 1536, count * 6);
        return f;
    }
    /// <summary>
    /// Squared Euclidean distance over the 6 descriptors of packed rows a and b. There is no square
    /// root, so CPU and GPU compare exact integers.
    /// </summary>
    static int CrossDistance(int[] f, int a, int b) => Enumerable.Range(0, 6).Sum(d => { int v = f[a * 6 + d] - f[b * 6 + d]; return v * v; });
    /// <summary>
    /// comparisons counts each left-right pair once (256 * rightCount), even though both directions
    /// are searched.
    /// </summary>
    static object CrossResult(JsonElement t, int[][] left, int[][] right) => new { taskId = Str(t, "taskId"), referenceHash = Str(t, "referenceHash"), deterministicRule = "rounded-descriptor-cross-neighbours-v1", comparisons = 256 * t.GetProperty("rightCount").GetInt32(), left, right, complete = false };
    /// <summary>
    /// Brute-force nearest neighbour across the two blocks: each left row searches all right rows,
    /// and each right row searches all left rows. Output indexes are relative to the other block,
    /// and the strict less-than keeps the lowest index among equal distances.
    /// </summary>
    static object CpuCross(JsonElement t, int threads)
    {
        int[] f = CrossFeatures(t); int count = t.GetProperty("rightCount").GetInt32();
        int[][] left = new int[256][], right = new int[count][];
        Parallel.For(0, 256 + count, new ParallelOptions { MaxDegreeOfParallelism = threads }, row =>
        {
            bool leftRow = row < 256; int other = leftRow ? count : 256, source = row, best = 0, bestDistance = int.MaxValue;
            for (int i = 0; i < other; i++) { int d = CrossDistance(f, source, leftRow ? 256 + i : i); if (d < bestDistance) { best = i; bestDistance = d; } }
            if (leftRow) left[row] = [best, bestDistance]; else right[row - 256] = [best, bestDistance];
        });
        return CrossResult(t, left, right);
    }
    /// <summary>
    /// Computes the same answer as CpuCross, as one winner per 64-row chunk on the GPU, then merges
    /// here. GpuPartitions.Plan splits chunks across devices. Each device gets its own copy of the
    /// packed features and a result buffer of two ints (index, distance) per chunk.
    /// </summary>
    static object GpuCross(JsonElement t, GraphicsDevice[] devices, int level)
    {
        int[] f = CrossFeatures(t); int count = t.GetProperty("rightCount").GetInt32(), chunks = CrossChunkCount(t);
        (int Index, int Value)[] winners = new (int, int)[chunks];
        Parallel.ForEach(GpuPartitions.Plan(chunks, devices.Length), range =>
        {
            using ReadOnlyBuffer<int> buffer = devices[range.Device].AllocateReadOnlyBuffer(f);
            using ReadWriteBuffer<int> result = devices[range.Device].AllocateReadWriteBuffer<int>(range.Count * 2);
            // Chunks per dispatch: the whole range at level 99 or above, otherwise 32 per level
            // point with a floor of 32, so level 10 gives 320.
            int batch = level >= 99 ? range.Count : Math.Max(32, level * 32);
            // Successive dispatches step start through the device's range in batch-sized slices;
            // the last one is shortened to what remains.
            for (int start = 0; start < range.Count; start += batch) devices[range.Device].For(Math.Min(batch, range.Count - start), new CrossDescriptorKernel(buffer, result, count, range.Offset, start));
            // Results are read back after all dispatches and stored at each chunk's global
            // position, so the merge below sees chunks in index order.
            int[] values = result.ToArray();
            for (int i = 0; i < range.Count; i++) winners[range.Offset + i] = (values[i * 2], values[i * 2 + 1]);
        });
        // Chunks below half belong to left rows (rightCount/64 chunks each); the rest belong to
        // right rows (4 chunks each).
        int half = 256 * (count / 64);
        int[][] left = Enumerable.Range(0, 256).Select(_ => new int[] { -1, int.MaxValue }).ToArray(), right = Enumerable.Range(0, count).Select(_ => new int[] { -1, int.MaxValue }).ToArray();
        for (int c = 0; c < chunks; c++)
        {
            // For rightCount 256, half is 1024. Chunk 5 is left row 1 scanning right rows 64..127;
            // chunk 1030 is right row 1 scanning left rows 128..191.
            bool leftRow = c < half; int local = leftRow ? c : c - half, blocks = leftRow ? count / 64 : 4, source = local / blocks, start = local % blocks * 64;
            var winner = winners[c];
            // Each GPU winner must lie inside its chunk and carry the distance recomputed here on
            // the CPU; any disagreement aborts the whole result.
            if (winner.Index < start || winner.Index >= start + 64 || winner.Value != CrossDistance(f, leftRow ? source : 256 + source, leftRow ? 256 + winner.Index : winner.Index)) throw new InvalidOperationException("GPU chemistry winner mismatch");
            var target = leftRow ? left[source] : right[source];
            // Chunks of one row are visited in ascending start order, and the strict less-than
            // keeps the earlier chunk's index when distances tie.
            if (winner.Value < target[1]) { target[0] = winner.Index; target[1] = winner.Value; }
        }
        return CrossResult(t, left, right);
    }

    /// <summary>
    /// Returns null unless the call succeeds and reports registry value type 4 (a DWORD) with
    /// exactly 4 bytes.
    /// </summary>
    static uint? DeviceNumber(uint device, uint property)
    {
        uint bytes = 4; if (CM_Get_DevNode_Registry_PropertyW(device, property, out uint kind, out uint value, ref bytes, 0) != 0 || kind != 4 || bytes != 4) return null;
        return value;
    }

    /// <summary>
    /// Walks the HKLM Enum\PCI vendor and instance keys, keeping instances of one fixed device
    /// class whose node is found and has the tested status bit set. For each it builds a name, a
    /// PCI location and an adapter LUID. Limits bound the walk: 4096 vendor keys, 64 instances per
    /// vendor, names up to 200 characters. Any exception discards everything gathered and returns
    /// an empty list, as does a non-Windows system.
    /// </summary>
    static List<PhysicalGpu> PhysicalGpuInventory()
    {
        List<PhysicalGpu> result = [];
        if (!OperatingSystem.IsWindows()) return result;
        try
        {
            using RegistryKey? pci = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI");
            if (pci is null || pci.SubKeyCount > 4096) return result;
            foreach (string vendor in pci.GetSubKeyNames())
            {
                using RegistryKey? vendorKey = pci.OpenSubKey(vendor);
                if (vendorKey is null || vendorKey.SubKeyCount > 64) continue;
                foreach (string instanceName in vendorKey.GetSubKeyNames())
                {
                    using RegistryKey? instance = vendorKey.OpenSubKey(instanceName);
                    if (instance?.GetValue("ClassGUID") is not string classId || !classId.Equals("{4d36e968-e325-11ce-bfc1-08002be10318}", StringComparison.OrdinalIgnoreCase)) continue;
                    if (CM_Locate_DevNodeW(out uint device, @"PCI\" + vendor + "\\" + instanceName, 0) != 0 || CM_Get_DevNode_Status(out uint status, out uint _, device, 0) != 0 || (status & 0x00000008) == 0) continue;
                    string? raw = instance.GetValue("FriendlyName") as string ?? instance.GetValue("DeviceDesc") as string;
                    // Only the text after the last semicolon is kept, so a description
                    // "prefix;Display Name" becomes "Display Name".
                    string? name = raw?.Split(';').Last().Trim();
                    if (string.IsNullOrWhiteSpace(name) || name.Length > 200) continue;
                    string? pciId = null; ulong? luid = null;
                    uint? bus = DeviceNumber(device, 0x16), address = DeviceNumber(device, 0x1d);
                    // PCI ID from bus and address: bus up to 0xff, device number in the address's
                    // high word up to 31, and a zero low word (function 0). Bus 3 with address
                    // 0x00020000 gives 0000:03:02.
                    if (bus is <= 0xff && address is not null && address.Value >> 16 is <= 31 && (address.Value & 0xffff) == 0) pciId = $"0000:{bus:x2}:{address.Value >> 16:x2}";
                    // Fallback parses every digit run from LocationInformation. Exactly three
                    // numbers with the last one zero are taken as bus, device and function, so
                    // "PCI bus 3, device 0, function 0" gives 0000:03:00.
                    int[] location = Regex.Matches(instance.GetValue("LocationInformation") as string ?? "", @"\d+").Select(m => int.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
                    if (pciId is null && location.Length == 3 && location[0] <= 255 && location[1] <= 31 && location[2] == 0) pciId = $"0000:{location[0]:x2}:{location[1]:x2}";
                    if (instance.GetValue("Driver") is string driver)
                    {
                        using RegistryKey? driverKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + driver);
                        object? luidValue = driverKey?.GetValue("AdapterLuid");
                        // AdapterLuid may come back as a 64-bit integer or as 8 raw bytes. Both
                        // become an unsigned value that LoadDevices compares with DeviceLuid.
                        if (luidValue is long signed) luid = unchecked((ulong)signed);
                        else if (luidValue is byte[] bytes && bytes.Length == 8) luid = BitConverter.ToUInt64(bytes);
                    }
                    result.Add(new(name, pciId, luid));
                }
            }
        }
        catch { return []; }
        return result;
    }

    /// <summary>
    /// Reinterprets the Luid struct as one ulong; the size check throws rather than read a layout
    /// that is not 8 bytes.
    /// </summary>
    static ulong DeviceLuid(GraphicsDevice device)
    {
        Luid id = device.Luid; if (Unsafe.SizeOf<Luid>() != sizeof(ulong)) throw new InvalidOperationException("Unexpected adapter identity layout");
        return Unsafe.As<Luid, ulong>(ref id);
    }

    /// <summary>
    /// Formats the LUID as high and low 32-bit hex halves plus "_phys_0", the same shape Telemetry
    /// extracts as an adapter id. LUID 0x0000000100001234 gives 0x00000001_0x00001234_phys_0.
    /// </summary>
    static string DeviceCounter(GraphicsDevice device)
    {
        ulong luid = DeviceLuid(device);
        return $"0x{luid >> 32:x8}_0x{luid & 0xffffffff:x8}_phys_0";
    }

    /// <summary>
    /// Number of elementary comparisons or samples for a task. Solve uses it in the cache key and
    /// to cap how many adapters are used; CpuLarge and GpuLarge use it as the output size. World
    /// batch and search are 4 tiles of 16,384 or 262,144 candidates, and a research batch sums its
    /// children. The remaining validated kind, research-comparison-v1, counts its candidates.
    /// </summary>
    static int WorkItems(JsonElement t) => Str(t, "kind") switch
    {
        "game-world-v1" => 32,
        "game-world-batch-v2" => 65536,
        "game-world-search-v3" => 1048576,
        "medicine-reference-cross-v3" => 256 * t.GetProperty("rightCount").GetInt32(),
        "medicine-reference-v2" => t.GetProperty("compounds").GetArrayLength() * t.GetProperty("compounds").GetArrayLength(),
        "research-batch-v2" => t.GetProperty("tasks").EnumerateArray().Sum(WorkItems),
        "research-statistics-v1" => t.GetProperty("values").GetArrayLength(),
        "quadratic-benchmark-v1" => t.GetProperty("samples").GetInt32(),
        _ => t.GetProperty("candidates").GetArrayLength()
    };
    /// <summary>
    /// Schema and range checks for the three large task families, throwing ArgumentException at the
    /// first violation.
    /// </summary>
    static void ValidateLarge(JsonElement t)
    {
        if (Str(t, "kind") == "research-batch-v2")
        {
            // A research batch holds 1 to 8 statistics or comparison children and at most 40,000
            // characters of raw JSON. reviewIds must be unique across children, and each child is
            // then fully checked by Validate.
            Keys(t, "kind,tasks"); JsonElement tasks = t.GetProperty("tasks"); if (tasks.ValueKind != JsonValueKind.Array || tasks.GetArrayLength() < 1 || tasks.GetArrayLength() > 8 || t.GetRawText().Length > 40000) throw new ArgumentException("Invalid research batch");
            HashSet<string> ids = [];
            foreach (JsonElement child in tasks.EnumerateArray()) { string[] kinds = ["research-statistics-v1", "research-comparison-v1"]; if (!kinds.Contains(Str(child, "kind")) || !ids.Add(Str(child, "reviewId"))) throw new ArgumentException("Unsupported or duplicate batch member"); Validate(child); }
            return;
        }
        if (Str(t, "kind") is "game-world-batch-v2" or "game-world-search-v3")
        {
            Keys(t, "candidatesPerTile,kind,revision,seed,sourceHash,tiles");
            // The cap keeps baseRevision + 3, the last tile's revision in ReducedWorldResult,
            // within Revision's limit of 9007199254740991.
            if (Revision(t) > 9007199254740987L) throw new ArgumentException("World revision overflow");
            // candidatesPerTile is not free: it must equal 262,144 for search or 16,384 for batch.
            // tiles must be exactly 4, which WorkItems and ReducedWorldResult assume.
            int candidatesPerTile = Str(t, "kind") == "game-world-search-v3" ? 262_144 : 16_384;
            Integer(t.GetProperty("seed"), 0, 65535); Integer(t.GetProperty("tiles"), 4, 4); Integer(t.GetProperty("candidatesPerTile"), candidatesPerTile, candidatesPerTile); Hash(Str(t, "sourceHash"));
            return;
        }
        // Otherwise the task is medicine-reference-v2: taskId and referenceHash must be 64-hex,
        // and 2 to 256 compounds follow.
        Keys(t, "compounds,domain,kind,referenceHash,taskId"); Hash(Str(t, "taskId")); Hash(Str(t, "referenceHash")); if (Str(t, "domain") != "medicine-reference-analysis") throw new ArgumentException("Invalid chemistry scope");
        JsonElement c = t.GetProperty("compounds"); if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() < 2 || c.GetArrayLength() > 256) throw new ArgumentException("Invalid chemistry row count");
        HashSet<string> seen = [];
        foreach (JsonElement row in c.EnumerateArray())
        {
            // IDs are "CID" plus 1 to 13 digits with no leading zero, unique within the task.
            Keys(row, "features,id"); string id = Str(row, "id"); if (!Regex.IsMatch(id, "^CID[1-9][0-9]{0,12}$") || !seen.Add(id)) throw new ArgumentException("Invalid compound ID");
            JsonElement f = row.GetProperty("features"); if (f.ValueKind != JsonValueKind.Array || f.GetArrayLength() != 6) throw new ArgumentException("Invalid descriptor count");
            // Descriptors are limited to ±4096, so the largest squared distance, 6 * 8192² =
            // 402,653,184, fits the int distance array.
            foreach (JsonElement v in f.EnumerateArray()) Integer(v, -4096, 4096);
        }
    }

    /// <summary>
    /// CPU reference for the large kinds. A research batch simply runs Cpu on each child in order
    /// and wraps the results.
    /// </summary>
    static object CpuLarge(JsonElement t, int threads)
    {
        if (Str(t, "kind") == "research-batch-v2")
        {
            JsonElement tasks = t.GetProperty("tasks");
            return new { results = tasks.EnumerateArray().Select(child => Cpu(child, threads)).ToArray(), complete = false };
        }
        int count = WorkItems(t); var options = new ParallelOptions { MaxDegreeOfParallelism = threads };
        if (Str(t, "kind") is "game-world-batch-v2" or "game-world-search-v3")
        {
            int size = t.GetProperty("candidatesPerTile").GetInt32(), seed = t.GetProperty("seed").GetInt32();
            // One winner per 64 consecutive candidates. The candidate index runs globally across
            // all 4 tiles, and chunk*64/size picks the tile whose revision applies. With size
            // 16,384, chunk 300 starts at candidate 19,200 in tile 1 and uses revision + 1.
            long revision = Revision(t); var winners = new (int Index, int Value)[count / 64];
            Parallel.For(0, winners.Length, options, chunk => winners[chunk] = WorldWinner(seed, revision + (chunk * 64) / size, chunk * 64, 64));
            return ReducedWorldResult(t, winners);
        }
        // Every ordered pair, including a row paired with itself, gets a squared distance at index
        // a*n+b. For n = 3 that is 9 entries; ChemistryResult skips the diagonal.
        int[] features = ChemistryFeatures(t); int n = features.Length / 6; int[] distances = new int[count];
        Parallel.For(0, count, options, i => { int a = i / n, b = i % n; int d = 0; for (int k = 0; k < 6; k++) { int x = features[a * 6 + k] - features[b * 6 + k]; d += x * x; } distances[i] = d; });
        return ChemistryResult(t, distances);
    }

    /// <summary>
    /// GPU counterpart to CpuLarge; Solve rejects its output unless it serializes identically to
    /// the CPU result.
    /// </summary>
    static object GpuLarge(JsonElement t, GraphicsDevice[] devices, int level)
    {
        if (Str(t, "kind") == "research-batch-v2") return GpuResearchBatch(t, devices, level);
        // Chemistry items per dispatch: 65,536 at level 99+, otherwise 256 per level point with a
        // floor of 32.
        int count = WorkItems(t), batch = level >= 99 ? 65536 : Math.Max(32, level * 256);
        var ranges = GpuPartitions.Plan(count, devices.Length);
        if (Str(t, "kind") is "game-world-batch-v2" or "game-world-search-v3")
        {
            // baseTile is the first tile's slot in the 16-tile cycle, the same (revision-1)%16 the
            // CPU path uses. The kernel receives this value instead of the 64-bit revision.
            int chunks = count / 64, size = t.GetProperty("candidatesPerTile").GetInt32(), seed = t.GetProperty("seed").GetInt32(), baseTile = (int)((Revision(t) - 1) % 16);
            var winners = new (int Index, int Value)[chunks];
            // Each device fills only its own slice of winners by chunk offset, so no two ranges
            // write the same slots.
            Parallel.ForEach(GpuPartitions.Plan(chunks, devices.Length), range =>
            {
                using ReadWriteBuffer<int> result = devices[range.Device].AllocateReadWriteBuffer<int>(range.Count * 2);
                int chunkBatch = level >= 99 ? chunks : Math.Max(32, level * 32);
                for (int start = 0; start < range.Count; start += chunkBatch) devices[range.Device].For(Math.Min(chunkBatch, range.Count - start), new WorldWinnerKernel(result, seed, baseTile, size, range.Offset, start));
                int[] values = result.ToArray();
                for (int i = 0; i < range.Count; i++) winners[range.Offset + i] = (values[i * 2], values[i * 2 + 1]);
            });
            return ReducedWorldResult(t, winners);
        }
        int[] features = ChemistryFeatures(t); int n = features.Length / 6; int[] distances = new int[count];
        // Each device gets a full copy of the features and computes its contiguous slice of the
        // n*n distances, copied back at the same offset.
        Parallel.ForEach(ranges, range =>
        {
            using ReadOnlyBuffer<int> buffer = devices[range.Device].AllocateReadOnlyBuffer(features);
            using ReadWriteBuffer<int> result = devices[range.Device].AllocateReadWriteBuffer<int>(range.Count);
            for (int start = 0; start < range.Count; start += batch) devices[range.Device].For(Math.Min(batch, range.Count - start), new DescriptorDistanceKernel(buffer, result, n, range.Offset, start));
            result.ToArray().CopyTo(distances, range.Offset);
        });
        return ChemistryResult(t, distances);
    }

    /// <summary>
    /// Runs all statistics children of a batch as one packed GPU squaring job, while comparison
    /// children go through Gpu one at a time. Results keep task order.
    /// </summary>
    static object GpuResearchBatch(JsonElement t, GraphicsDevice[] devices, int level)
    {
        JsonElement[] tasks = t.GetProperty("tasks").EnumerateArray().ToArray();
        // Null marks a non-statistics child. OfType drops those nulls but keeps the order of the
        // rest, which the offset walk below depends on.
        int[][] values = tasks.Select(child => Str(child, "kind") == "research-statistics-v1" ? Values(child.GetProperty("values")) : null).ToArray();
        int[] packed = values.OfType<int[]>().SelectMany(v => v).ToArray(), squares = new int[packed.Length];
        if (packed.Length > 0)
        {
            // Values per dispatch: all of them at level 99+, otherwise ceil(level% of 256) with a
            // minimum of 1, so level 50 gives 128.
            int batch = level >= 99 ? packed.Length : Math.Max(1, (int)Math.Ceiling(level / 100.0 * 256));
            Parallel.ForEach(GpuPartitions.Plan(packed.Length, devices.Length), range => Squares(devices[range.Device], packed.AsSpan(range.Offset, range.Count).ToArray(), batch).CopyTo(squares, range.Offset));
        }
        object[] results = new object[tasks.Length]; int offset = 0;
        for (int i = 0; i < tasks.Length; i++)
            if (values[i] is null) results[i] = Gpu(tasks[i], devices, level); else
            {
                // Statistics children consume squares in packing order. With children [3 values,
                // comparison, 2 values], the first takes squares 0..2 and the last takes 3..4.
                results[i] = Statistics(tasks[i], values[i], squares.AsSpan(offset, values[i].Length).ToArray()); offset += values[i].Length;
            }
        return new { results, complete = false };
    }
    /// <summary>
    /// Flattens all compounds' 6 descriptors in row order, so row r starts at r*6.
    /// </summary>
    static int[] ChemistryFeatures(JsonElement t) => t.GetProperty("compounds").EnumerateArray().SelectMany(c => c.GetProperty("features").EnumerateArray()).Select(v => v.GetInt32()).ToArray();
    /// <summary>
    /// For each compound, picks the nearest other compound from the n*n distance table. The strict
    /// less-than keeps the lowest index on ties, and the validated minimum of 2 compounds
    /// guarantees a neighbour. comparisons counts ordered pairs without self-pairs, n*(n-1).
    /// </summary>
    static object ChemistryResult(JsonElement t, int[] distances)
    {
        JsonElement[] rows = t.GetProperty("compounds").EnumerateArray().ToArray(); int n = rows.Length; object[] output = new object[n];
        for (int a = 0; a < n; a++) { int bi = -1, best = int.MaxValue; for (int b = 0; b < n; b++) if (a != b) { int d = distances[a * n + b]; if (d < best) { bi = b; best = d; } } output[a] = new { id = Str(rows[a], "id"), neighbourId = Str(rows[bi], "id"), distance = best }; }
        return new { taskId = Str(t, "taskId"), referenceHash = Str(t, "referenceHash"), deterministicRule = "rounded-descriptor-neighbours-v1", comparisons = n * (n - 1), results = output, complete = false };
    }

    /// <summary>
    /// Regenerates one large-search candidate from its global index, seeding the generator with
    /// (i+1)*747796405 XOR seed and advancing it once per field. Ranges: orchard 4000..8000, civic
    /// 3000..5000, elevation 2000..6000, exposure 0..3, variant 0..2; biome is drawn only from tile
    /// 4 on. The score formula must stay identical to WorldWinner's, because ReducedWorldResult
    /// compares the two.
    /// </summary>
    static int[] LargeWorldRow(int seed, long revision, int i)
    {
        uint s = unchecked((uint)((i + 1) * 747796405 ^ seed)); int tile = (int)((revision - 1) % 16);
        s = Next(s); int orchard = 4000 + (int)(s % 4001); s = Next(s); int civic = 3000 + (int)(s % 2001); s = Next(s); int elevation = 2000 + (int)(s % 4001);
        s = Next(s); int exposure = (int)(s % 4); int biome = 0; if (tile >= 4) { s = Next(s); biome = (int)(s % 4); } s = Next(s); int variant = (int)(s % 3);
        // The best possible score is 10,160,000: orchard 6000, civic 4000, elevation at the tile's
        // target (4000 before tile 4, 3000 from tile 4 on) and exposure 2.
        int score = 10000000 - Math.Abs(orchard - 6000) * 100 - Math.Abs(civic - 4000) * 120 - Math.Abs(elevation - (tile < 4 ? 4000 : 3000)) * 80 + (exposure == 2 ? 160000 : 0);
        return [orchard, civic, elevation, exposure, biome, variant, score];
    }
    /// <summary>
    /// Scores candidates start..start+count-1 and returns the first highest. It omits the biome and
    /// variant draws because they come after the scored fields and do not enter the score.
    /// </summary>
    static (int Index, int Value) WorldWinner(int seed, long revision, int start, int count)
    {
        int tile = (int)((revision - 1) % 16), bestIndex = start, bestScore = int.MinValue;
        for (int i = start; i < start + count; i++)
        {
            uint s = unchecked((uint)((i + 1) * 747796405 ^ seed));
            s = Next(s); int orchard = 4000 + (int)(s % 4001); s = Next(s); int civic = 3000 + (int)(s % 2001); s = Next(s); int elevation = 2000 + (int)(s % 4001);
            s = Next(s); int exposure = (int)(s % 4);
            int score = 10000000 - Math.Abs(orchard - 6000) * 100 - Math.Abs(civic - 4000) * 120 - Math.Abs(elevation - (tile < 4 ? 4000 : 3000)) * 80 + (exposure == 2 ? 160000 : 0);
            if (score > bestScore) { bestIndex = i; bestScore = score; }
        }
        return (bestIndex, bestScore);
    }
    /// <summary>
    /// Merges chunk winners into one best candidate per tile, with earlier chunks winning ties.
    /// Each winner must lie in its tile's global index range, and LargeWorldRow must reproduce its
    /// score; otherwise the result is rejected.
    /// </summary>
    static object ReducedWorldResult(JsonElement t, (int Index, int Value)[] winners)
    {
        long baseRevision = Revision(t); int perTile = t.GetProperty("candidatesPerTile").GetInt32(), chunksPerTile = perTile / 64; string[] biomes = ["research-pavilion", "residence", "garden", "sculpture"]; object[] output = new object[4];
        for (int tile = 0; tile < 4; tile++)
        {
            var best = winners[tile * chunksPerTile];
            for (int i = 1; i < chunksPerTile; i++) { var next = winners[tile * chunksPerTile + i]; if (next.Value > best.Value) best = next; }
            if (best.Index < tile * perTile || best.Index >= (tile + 1) * perTile) throw new InvalidOperationException("GPU winner outside assigned tile");
            int[] row = LargeWorldRow(t.GetProperty("seed").GetInt32(), baseRevision + tile, best.Index);
            if (row[6] != best.Value) throw new InvalidOperationException("GPU winner score mismatch");
            // Tiles sit in a 16-slot grid. For example, baseRevision 18 and tile 2 give revision
            // 20, selectedTile 3, altitude -67+3*14 = -25 and acreage 26.
            int selectedTile = (int)((baseRevision + tile - 1) % 16);
            output[tile] = new { revision = baseRevision + tile, tile = selectedTile, altitude = -67 + selectedTile % 4 * 14, acreage = 26 + selectedTile / 4 * 8, orchardFraction = row[0] / 1000.0, civicFraction = row[1] / 1000.0, elevationFraction = row[2] / 1000.0, exposureBand = row[3], biome = biomes[row[4]], variant = row[5], score = row[6] };
        }
        // comparisons is the total candidate count across the 4 tiles.
        return new { semanticHash = "millimetre-constraint-search-v2", baseRevision, comparisons = WorkItems(t), sourceHash = Str(t, "sourceHash"), tiles = output };
    }

    /// <summary>
    /// Parses up to 128 lines of /proc/meminfo into byte counts keyed without the trailing colon,
    /// so "MemTotal: 16384 kB" becomes MemTotal = 16,777,216. Values that would overflow when
    /// multiplied by 1024 are skipped. A read failure returns whatever was parsed so far, possibly
    /// nothing.
    /// </summary>
    static Dictionary<string, ulong> LinuxMemory()
    {
        Dictionary<string, ulong> values = [];
        try
        {
            foreach (string line in File.ReadLines("/proc/meminfo").Take(128))
            {
                string[] part = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (part.Length >= 2 && ulong.TryParse(part[1], out ulong kib) && kib < ulong.MaxValue / 1024) values[part[0].TrimEnd(':')] = kib * 1024;
            }
        }
        catch { }
        return values;
    }
    /// <summary>
    /// On Linux returns MemTotal, or 0 when absent; elsewhere returns the GC's
    /// TotalAvailableMemoryBytes, clamped at 0.
    /// </summary>
    static ulong PortableTotalMemory() => OperatingSystem.IsLinux() ? LinuxMemory().GetValueOrDefault("MemTotal") : (ulong)Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
    /// <summary>
    /// Returns the text after the first colon of the first "model name" line in /proc/cpuinfo.
    /// Otherwise, including when that line has no colon and indexing throws, returns the process
    /// architecture plus " CPU".
    /// </summary>
    static string PortableCpuName()
    {
        try { if (OperatingSystem.IsLinux() && File.ReadLines("/proc/cpuinfo").Take(256).FirstOrDefault(x => x.StartsWith("model name", StringComparison.OrdinalIgnoreCase)) is string line) return line.Split(':', 2)[1].Trim(); }
        catch { }
        return RuntimeInformation.ProcessArchitecture + " CPU";
    }
    /// <summary>
    /// Tri-state battery check for Linux. Null when unknown: non-Linux, a kernel release containing
    /// "microsoft", no power_supply directory, unreadable files or mixed states. False with no
    /// battery or when all are charging, full or not charging; true if any reports Discharging. At
    /// most 16 batteries are read.
    /// </summary>
    static bool? PortableBattery()
    {
        if (!OperatingSystem.IsLinux()) return null;
        try
        {
            if (File.ReadAllText("/proc/sys/kernel/osrelease").Contains("microsoft", StringComparison.OrdinalIgnoreCase) || !Directory.Exists("/sys/class/power_supply")) return null;
            string[] batteries = Directory.GetDirectories("/sys/class/power_supply").Where(p => File.Exists(Path.Combine(p, "type")) && File.ReadAllText(Path.Combine(p, "type")).Trim() == "Battery").Take(16).ToArray();
            if (batteries.Length == 0) return false;
            string[] states = batteries.Select(p => File.ReadAllText(Path.Combine(p, "status")).Trim()).ToArray();
            if (states.Any(s => s == "Discharging")) return true; if (states.All(s => s is "Charging" or "Full" or "Not charging")) return false;
        }
        catch { }
        return null;
    }
    /// <summary>
    /// Fixed reply with no foreground app or idle time, carrying only the battery state.
    /// </summary>
    static object PortableActivity() => new { activeApp = "", idleMs = (long?)null, onBattery = PortableBattery(), note = "Whole-device foreground and idle monitoring unavailable; unknown activity is not proof of spare capacity." };
    /// <summary>
    /// CPU utilisation comes from the aggregate first line of /proc/stat: up to 8 fields form the
    /// total, and the 4th plus 5th form the idle part. Previous total 1000 with idle 800 and
    /// current total 1200 with idle 950 give 100*(1-150/200) = 25%. A first call, or counters that
    /// did not advance, yields null.
    /// </summary>
    static object PortableTelemetry()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), old = telemetryAt; double? cpu = null; ulong? available = null;
        if (OperatingSystem.IsLinux())
        {
            try
            {
                ulong[] v = File.ReadLines("/proc/stat").First().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(x => ulong.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length >= 5)
                {
                    ulong total = v.Aggregate(0UL, (s, n) => s + n), idle = v[3] + v[4];
                    if (portableCpuTotal is ulong pt && portableCpuIdle is ulong pi && total > pt && idle >= pi) cpu = Math.Clamp(100 * (1 - (double)(idle - pi) / (total - pt)), 0, 100);
                    portableCpuTotal = total; portableCpuIdle = idle;
                }
                if (LinuxMemory().TryGetValue("MemAvailable", out ulong memory)) available = memory;
            }
            catch { }
        }
        // Updated even when sampling failed, so intervalMs always measures from the previous call.
        telemetryAt = now;
        return new { sampledAtMs = now, intervalMs = old > 0 ? now - old : 0L, cpuUtilizationPercent = cpu, availableMemoryBytes = available, gpus = Array.Empty<object>(), gpusObserved = false, temperatureCelsius = (double?)null, powerMilliwatts = (double?)null, source = OperatingSystem.IsLinux() ? "Linux procfs" : "Portable CPU; hardware telemetry unavailable", note = "Measured whole-device CPU where available. No GPU utilization, idle time or power use is inferred." };
    }

    /// <summary>
    /// Builds Devices once per process. Each hardware adapter is matched to a physical GPU by
    /// unique LUID, else by unique name. A later adapter with the same identity and dedicated
    /// memory size becomes an alias of the kept one and is disposed. A new adapter must square [0,
    /// 17, 10000] exactly before being kept, up to 32 adapters.
    /// </summary>
    static void LoadDevices()
    {
        if (devicesRead) return;
        devicesRead = true;
        if (!OperatingSystem.IsWindows())
        {
            gpuError = "Native GPU task checks are unavailable on this operating system. CPU mode remains available; local-model GPU support depends on its separate runtime.";
            return;
        }
        try
        {
            var physical = PhysicalGpuInventory();
            int adapterIndex = 0;
            foreach (GraphicsDevice device in GraphicsDevice.QueryDevices(d => d.IsHardwareAccelerated))
            {
                // sourceIndex counts every enumerated adapter, kept or not, so alias keys follow
                // enumeration order.
                int sourceIndex = adapterIndex++;
                PhysicalGpu[] byLuid = physical.Where(p => p.Luid == DeviceLuid(device)).ToArray();
                PhysicalGpu[] byName = physical.Where(p => p.Name.Equals(device.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                PhysicalGpu? identity = byLuid.Length == 1 ? byLuid[0] : byName.Length == 1 ? byName[0] : null;
                // PhysicalGpu is a record, so == compares its name, PCI ID and LUID values.
                GraphicsDevice? existing = identity is null ? null : Devices.FirstOrDefault(d => DevicePhysical.TryGetValue(d, out PhysicalGpu? p) && p == identity && d.DedicatedMemorySize == device.DedicatedMemorySize);
                if (existing is not null) { DeviceAliases[sourceIndex] = Devices.IndexOf(existing); device.Dispose(); continue; }
                try
                {
                    if (!Squares(device, [0, 17, 10_000], 3).SequenceEqual([0, 289, 100_000_000])) throw new InvalidOperationException("Integer kernel mismatch");
                    // Over-cap adapters are disposed after passing the check and receive no alias.
                    if (Devices.Count >= 32) { device.Dispose(); continue; }
                    DeviceAliases[sourceIndex] = Devices.Count; Devices.Add(device); if (identity is not null) DevicePhysical[device] = identity;
                }
                catch
                {
                    RejectedDevices.Add(new { name = device.Name, reason = "The fixed GPU kernel check failed. Update the manufacturer's driver." });
                    device.Dispose();
                }
            }
        }
        catch { gpuError = "Some DirectX 12 adapters could not be enumerated. Update the manufacturer's driver."; }
        // Sets the generic message only when no adapter was kept and no earlier error was
        // recorded.
        if (Devices.Count == 0 && gpuError is null) gpuError = "No compatible hardware GPU passed the integer kernel check. CPU mode remains available.";
    }

    /// <summary>
    /// Reads stdin up to each newline (code 10); a line over 65,536 characters ends the process
    /// with exit code 2. An empty line at end of input stops the loop. A blank line mid-stream
    /// reaches the parser and gets an error reply.
    /// </summary>
    static int Main(string[] args)
    {
        Console.InputEncoding = Encoding.UTF8;
        Console.OutputEncoding = new UTF8Encoding(false); StringBuilder b; int c;
        do
        {
            b = new();
            while ((c = Console.Read()) is not -1 and not 10) { if (b.Length >= 65_536) return 2; b.Append((char)c); }
            if (b.Length == 0 && c == -1) break;
            try
            {
                // The document is disposed after each reply, which is why Solve clones the task
                // for its background CPU run.
                using var document = JsonDocument.Parse(b.ToString()); var root = document.RootElement;
                object output = root.GetProperty("action").GetString() switch
                {
                    "info" => Info(),
                    "activity" => Activity(),
                    "telemetry" => Telemetry(),
                    "solve" => Solve(root),
                    "check-gpus" => CheckGpus(),
                    _ => throw new InvalidOperationException("Unsupported native request")
                };
                Console.WriteLine(JsonSerializer.Serialize(output, Json));
            }
            catch (Exception ex)
            {
                // --diagnostics also writes the exception type and message to stderr; stdout still
                // receives only the JSON error.
                if (args.Contains("--diagnostics")) Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    error = ex is ArgumentException or JsonException or InvalidOperationException
                        ? "Invalid or unsupported native task: " + ex.Message
                        : "Native device failed. Stop mining, update your graphics driver, or choose CPU."
                }, Json));
            }
        }
        while (c != -1);
        // Devices are disposed and the PDH query closed only at normal end of input; the
        // exit-code-2 path returns without this.
        foreach (GraphicsDevice d in Devices) d.Dispose(); if (telemetryQuery != IntPtr.Zero) PdhCloseQuery(telemetryQuery); return 0;
    }

    /// <summary>
    /// Loads devices and reports CPU, memory, kept GPUs and adapter diagnostics. sourceIndex here
    /// is the position in Devices, while gpuAliases maps enumeration order to those positions.
    /// </summary>
    static object Info()
    {
        LoadDevices();
        return new
        {
            logicalCores = Environment.ProcessorCount,
            cpu = CpuName(),
            physicalMemoryBytes = Memory(),
            gpuError,
            rejectedDevices = RejectedDevices,
            hashrateMeasurementDefault = true,
            hashrateMeasurementSeconds = 2,
            hashrateMeasurementMinimumSeconds = 1,
            protocolVersion = 1,
            gpus = Devices.Select((d, i) => new { sourceIndex = i, d.Name, d.DedicatedMemorySize, d.ComputeUnits, integerKernelVerified = true, stableCounter = DeviceCounter(d), pciId = DevicePhysical.GetValueOrDefault(d)?.PciId }),
            physicalGpuCounts = PhysicalGpuCounts(),
            gpuAliases = DeviceAliases,
            runtime = OperatingSystem.IsWindows() ? "Native .NET 10 / DirectX 12" : "Native .NET 10 / portable CPU",
            fanControl = false
        };
    }
    /// <summary>
    /// Compares each kept adapter, then all of them together, against a single-threaded CPU run of
    /// a fixed quadratic task. At level 99, Gpu uses 10,000-item batches, so each range's share of
    /// the 10,000 samples goes out in one dispatch. A throw counts as not identical, with elapsed
    /// time still recorded.
    /// </summary>
    static object CheckGpus()
    {
        LoadDevices();
        // The fixed task is built here and is not passed through Validate.
        using var quadratic = JsonDocument.Parse("""{"kind":"quadratic-benchmark-v1","samples":10000,"seed":65535}""");
        JsonElement task = quadratic.RootElement;
        string exact = JsonSerializer.Serialize(Cpu(task, 1), Json);
        List<object> report = [];
        for (int i = 0; i < Devices.Count; i++)
        {
            var sw = Stopwatch.StartNew();
            try { object gpu = Gpu(task, [Devices[i]], 99); report.Add(new { index = i, name = Devices[i].Name, identical = JsonSerializer.Serialize(gpu, Json) == exact, elapsedMs = sw.Elapsed.TotalMilliseconds }); }
            catch { report.Add(new { index = i, name = Devices[i].Name, identical = false, elapsedMs = sw.Elapsed.TotalMilliseconds }); }
        }
        bool combined = false;
        // A combined failure only leaves combined false.
        if (Devices.Count > 0) try { combined = JsonSerializer.Serialize(Gpu(task, [.. Devices], 99), Json) == exact; } catch { }
        return new { adapters = report, combined, adaptersCompleteWork = false, rejectedDevices = RejectedDevices, error = gpuError };
    }
    /// <summary>
    /// Computes the CPU result, optionally a GPU result, and returns timing and device details. A
    /// GPU result is returned only after its serialized JSON matched the CPU reference.
    /// </summary>
    static object Solve(JsonElement req)
    {
        // Validate the complete assigned task before any adapter work or result display.
        JsonElement t = req.GetProperty("task"); Validate(t);
        // threads ranges from 1 to the logical core count; gpuLevel 0 means CPU only.
        int threads = Integer(req.GetProperty("threads"), 1, Environment.ProcessorCount);
        int gpuLevel = GpuDispatchLevel(req.GetProperty("gpuLevel"));
        var total = Stopwatch.StartNew(); var process = Process.GetCurrentProcess(); var cpuTime = process.TotalProcessorTime;
        bool optimal = req.TryGetProperty("optimal", out var optimalValue) && optimalValue.GetBoolean();
        // For the three heavy kinds in plain GPU mode, the CPU reference runs on a background task
        // while the GPU works, so no CPU result is computed inline.
        bool concurrentReference = gpuLevel > 0 && !optimal && Str(t, "kind") is "game-world-batch-v2" or "game-world-search-v3" or "medicine-reference-cross-v3";
        // Clone gives the background task an element that stays valid after Main disposes the
        // request document, including when Solve throws before awaiting it.
        JsonElement cpuTask = t.Clone();
        Task<object>? references = concurrentReference ? Task.Run(() => Cpu(cpuTask, threads)) : null;
        var measured = Stopwatch.StartNew(); object? cpuResult = concurrentReference ? null : Cpu(t, threads);
        double cpuMs = measured.Elapsed.TotalMilliseconds;
        object? result = cpuResult;
        string engine = $"Native CPU · up to {threads} threads";
        object? comparison = null; double gpuMs = 0; object[] usedGpus = [];
        if (gpuLevel > 0)
        {
            LoadDevices();
            if (Devices.Count == 0) throw new InvalidOperationException(gpuError ?? "No compatible hardware GPU. Choose CPU mode.");
            // gpuIndex -1 selects all kept adapters, capped at one per work item; any other value
            // selects that single adapter.
            int sourceGpu = Integer(req.GetProperty("gpuIndex"), -1, Devices.Count - 1);
            int work = WorkItems(t);
            GraphicsDevice[] used = sourceGpu == -1 ? [.. Devices.Take(work)] : [Devices[sourceGpu]];
            // Cache key of adapter choice, threads, level, kind and work size, for example
            // "-1:8:100:game-world-search-v3:1048576".
            string key = sourceGpu + ":" + threads + ":" + gpuLevel + ":" + Str(t, "kind") + ":" + work;
            // Measures when the key is new or its decision has been reused 64 times.
            bool measure = !Optimal.TryGetValue(key, out var decision) || decision.Seen >= 64;
            // The GPU is skipped only in optimal mode with a cached CPU decision. The result then
            // stays the CPU output and no GPU is reported.
            if (!optimal || measure || decision.Gpu)
            {
                // One identical warmup plus one measured pair. Output is still deterministic;
                // later repetitions reuse the winner instead of repeatedly re-measuring.
                if (optimal && measure) Gpu(t, used, gpuLevel);
                measured.Restart(); object gpuResult = Gpu(t, used, gpuLevel); gpuMs = measured.Elapsed.TotalMilliseconds;
                // Waits for the background reference only now, so the CPU and GPU ran at the same
                // time.
                if (references is not null) cpuResult = references.GetAwaiter().GetResult();
                // Results are compared as serialized strings using the shared options, so any
                // difference in values or field order rejects the GPU output.
                if (JsonSerializer.Serialize(gpuResult, Json) != JsonSerializer.Serialize(cpuResult, Json)) throw new InvalidOperationException("GPU result did not match the fixed CPU reference. No result submitted.");
                // When measuring, the CPU is timed again after the warm GPU runs. The decision
                // stores gpuMs < cpuMs with Seen reset to 0, and a cache already holding 64 keys
                // is emptied first.
                if (optimal && measure) { measured.Restart(); cpuResult = Cpu(t, threads); cpuMs = measured.Elapsed.TotalMilliseconds; if (Optimal.Count >= 64) Optimal.Clear(); decision = (gpuMs < cpuMs, cpuMs, gpuMs, 0); Optimal[key] = decision; }
                if (!optimal || decision.Gpu) result = gpuResult;
                usedGpus = used.Select(d => new { index = Devices.IndexOf(d), d.Name }).ToArray();
            }
            string names = string.Join(" + ", used.Select(d => d.Name));
            // Every optimal request increments Seen for its key, including a measuring request,
            // which restarts the count at 1.
            if (optimal) { Optimal[key] = (decision.Gpu, decision.CpuMs, decision.GpuMs, decision.Seen + 1); comparison = new { cpuMs = decision.CpuMs, gpuMs = decision.GpuMs, selected = decision.Gpu ? "GPU" : "CPU", reason = decision.Gpu ? "GPU was faster" : "CPU was faster for this small workload. Select GPU only to keep work on the GPU." }; engine = decision.Gpu ? "Optimal · DirectX 12 GPU · " + names : "Optimal · CPU (faster for this workload)"; if (!decision.Gpu) usedGpus = []; }
            else engine = "Native DirectX 12 GPU · " + names + " · CPU reference checked";
        }
        // Reported as 8 per 64-item chunk for the cross and world kinds, and 0 otherwise or
        // without GPUs. For example, 1,048,576 search candidates give 16,384 chunks and 131,072.
        int batches = usedGpus.Length > 0 ? Str(t, "kind") == "medicine-reference-cross-v3" ? CrossChunkCount(t) * 8 : Str(t, "kind") is "game-world-batch-v2" or "game-world-search-v3" ? WorkItems(t) / 64 * 8 : 0 : 0;
        double wall = total.Elapsed.TotalMilliseconds;
        // Process CPU time covers all threads, including the background reference and Parallel
        // workers.
        double cpuUsed = (process.TotalProcessorTime - cpuTime).TotalMilliseconds;
        return new { result, algorithmEngine = engine, deviceComparison = comparison, usedGpus, gpuElapsedMs = gpuMs, gpuBatchesDispatched = batches, benchmarkElapsedMs = wall, nativeCpuTimeMs = cpuUsed };
    }

    /// <summary>
    /// Accepts only JSON numbers that fit an Int32 exactly and lie in lo..hi inclusive; fractions,
    /// strings and out-of-range values all throw ArgumentException.
    /// </summary>
    static int Integer(JsonElement v, int lo, int hi) { if (!v.TryGetInt32(out int n) || n < lo || n > hi) throw new ArgumentException("Integer out of range"); return n; }

    /// <summary>
    /// Rounds a 0..100 percentage up, so 0.1 becomes level 1 and 99.2 becomes 100. Non-numbers and
    /// values outside the range are rejected.
    /// </summary>
    static int GpuDispatchLevel(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double utilisation) || !double.IsFinite(utilisation) || utilisation < 0 || utilisation > 100)
            throw new ArgumentException("GPU utilisation must be a finite percentage from 0 to 100");
        return (int)Math.Ceiling(utilisation);
    }

    /// <summary>
    /// Allows 1 up to 9007199254740991, the largest integer a double holds exactly, so consumers
    /// reading the value as a double get the same number.
    /// </summary>
    static long Revision(JsonElement task)
    {
        if (!task.GetProperty("revision").TryGetInt64(out long revision) || revision < 1 || revision > 9007199254740991)
            throw new ArgumentException("World revision must be a positive safe integer");
        return revision;
    }
    static string Str(JsonElement t, string key) => t.GetProperty(key).GetString() ?? throw new ArgumentException("Missing text");
    /// <summary>
    /// Exact schema check: property names sorted ordinally and joined with commas must equal
    /// expected, which callers list in that order. Missing, extra or repeated properties all fail,
    /// as does a non-object.
    /// </summary>
    static void Keys(JsonElement t, string expected) { if (t.ValueKind != JsonValueKind.Object || string.Join(',', t.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal)) != expected) throw new ArgumentException("Invalid task schema"); }
    /// <summary>
    /// Requires exactly 64 lowercase hex characters; uppercase fails.
    /// </summary>
    static void Hash(string s) { if (!Regex.IsMatch(s, "^[a-f0-9]{64}$")) throw new ArgumentException("Invalid review identity"); }
    /// <summary>
    /// Requires 2 to 256 integers of 0..10,000, so a square is at most 100,000,000 and fits an int.
    /// </summary>
    static int[] Values(JsonElement t)
    {
        if (t.ValueKind != JsonValueKind.Array || t.GetArrayLength() < 2 || t.GetArrayLength() > 256) throw new ArgumentException("Invalid data length");
        return t.EnumerateArray().Select(v => Integer(v, 0, 10000)).ToArray();
    }
    /// <summary>
    /// Requires one of the three in-silico domains and a 64-hex reviewId.
    /// </summary>
    static void Domain(JsonElement t) { if (!new[] { "medicine-in-silico", "physics-in-silico", "materials-in-silico" }.Contains(Str(t, "domain"))) throw new ArgumentException("Invalid domain"); Hash(Str(t, "reviewId")); }
    /// <summary>
    /// Validates every field before any work. Comparison tasks need 2..16 uniquely named candidates
    /// with value arrays of one shared length and exactly one benchmark, so at least one
    /// "candidate" row always exists.
    /// </summary>
    static void Validate(JsonElement t)
    {
        switch (Str(t, "kind"))
        {
            case "game-world-v1": Keys(t, "kind,revision,seed"); Revision(t); Integer(t.GetProperty("seed"), 0, 65535); break;
            case "quadratic-benchmark-v1": Keys(t, "kind,samples,seed"); Integer(t.GetProperty("samples"), 1, 10000); Integer(t.GetProperty("seed"), 0, 65535); break;
            case "research-statistics-v1": Keys(t, "domain,kind,reviewId,values"); Domain(t); Values(t.GetProperty("values")); break;
            case "research-comparison-v1":
                Keys(t, "candidates,direction,domain,kind,referenceHash,reviewId"); Domain(t); Hash(Str(t, "referenceHash"));
                if (!new[] { "higher", "lower" }.Contains(Str(t, "direction"))) throw new ArgumentException("Invalid comparison direction");
                JsonElement candidates = t.GetProperty("candidates");
                if (candidates.ValueKind != JsonValueKind.Array || candidates.GetArrayLength() < 2 || candidates.GetArrayLength() > 16) throw new ArgumentException("Invalid candidate count");
                HashSet<string> ids = []; int benchmarks = 0, expected = 0;
                foreach (JsonElement c in candidates.EnumerateArray())
                {
                    Keys(c, "id,role,values"); string id = Str(c, "id"); if (!Regex.IsMatch(id, "^[a-zA-Z0-9_-]{1,64}$") || !ids.Add(id)) throw new ArgumentException("Invalid candidate identity");
                    string role = Str(c, "role"); if (role == "benchmark") benchmarks++; else if (role != "candidate") throw new ArgumentException("Invalid role");
                    int[] v = Values(c.GetProperty("values")); if (expected > 0 && expected != v.Length) throw new ArgumentException("Paired arrays must have equal lengths"); expected = v.Length;
                }
                if (benchmarks != 1) throw new ArgumentException("One benchmark required");
                break;
            case "medicine-reference-cross-v3":
                ValidateCross(t);
                break;
            case "game-world-batch-v2":
            case "game-world-search-v3":
            case "medicine-reference-v2":
            case "research-batch-v2":
                ValidateLarge(t);
                break;
            default: throw new ArgumentException("This release does not support the assigned algorithm");
        }
    }

    /// <summary>
    /// Reference implementation for every kind; its serialized output is the standard the GPU
    /// result must match.
    /// </summary>
    static object Cpu(JsonElement t, int threads)
    {
        var options = new ParallelOptions { MaxDegreeOfParallelism = threads };
        switch (Str(t, "kind"))
        {
            case "medicine-reference-cross-v3":
                return CpuCross(t, threads);
            case "game-world-batch-v2":
            case "game-world-search-v3":
            case "medicine-reference-v2":
            case "research-batch-v2":
                return CpuLarge(t, threads);
            case "game-world-v1":
            {
                long revision = Revision(t); int seed = t.GetProperty("seed").GetInt32(); int[][] rows = new int[32][];
                // Rows are independent, each computing its own start in the shared generator
                // stream.
                Parallel.For(0, 32, options, i => rows[i] = WorldRow(seed, revision, i));
                return WorldResult(rows, revision);
            }
            case "research-statistics-v1":
            {
                int[] v = Values(t.GetProperty("values")); int[] squares = new int[v.Length];
                Parallel.For(0, v.Length, options, i => squares[i] = v[i] * v[i]);
                return Statistics(t, v, squares);
            }
            case "quadratic-benchmark-v1":
            {
                int count = t.GetProperty("samples").GetInt32(), seed = t.GetProperty("seed").GetInt32();
                int[] scores = new int[count];
                // x is (i+seed) mod 997, so each score is at most 996² = 992,016, and the checksum
                // is summed as long.
                Parallel.For(0, count, options, i => { int x = (i + seed) % 997; scores[i] = x * x; });
                return new { checksum = scores.Sum(x => (long)x), samples = count };
            }
            default:
                // The remaining validated kind, research-comparison-v1.
                return Comparison(t, ComputeComparisonStats);
        }
    }

    /// <summary>
    /// Returns five values in a fixed order: sum, min, max, pairs where the candidate beats the
    /// benchmark in the task's direction, and exact ties. Assumes both arrays have the same length,
    /// as Validate enforces. Gpu feeds ComparisonKernel's five outputs to Comparison at these same
    /// positions.
    /// </summary>
    static long[] ComputeComparisonStats(int[] v, int[] bv, int sign) =>
        [v.Sum(x => (long)x), v.Min(), v.Max(), v.Where((x, i) => sign * (x - bv[i]) > 0).LongCount(), v.Where((x, i) => x == bv[i]).LongCount()];

    /// <summary>
    /// GPU path for all kinds. The heavy kinds delegate; the rest split their items across devices
    /// with GpuPartitions.Plan and are assembled into the same result objects the CPU path builds.
    /// </summary>
    static object Gpu(JsonElement t, GraphicsDevice[] devices, int level)
    {
        if (Str(t, "kind") == "medicine-reference-cross-v3") return GpuCross(t, devices, level);
        if (new[]{"game-world-batch-v2","game-world-search-v3","medicine-reference-v2","research-batch-v2"}.Contains(Str(t,"kind"))) return GpuLarge(t,devices,level);
        // Terminating throttle: each synchronous kernel is capped by active hardware level.
        int batch = level >= 99 ? 10000 : Math.Max(1, (int)Math.Ceiling(level / 100.0 * 256));
        string kind = Str(t, "kind");
        // Item count: 32 rows, the sample count, the value count, or the candidate count for
        // comparisons.
        int count = kind == "game-world-v1" ? 32 : kind == "quadratic-benchmark-v1" ? t.GetProperty("samples").GetInt32() : kind == "research-statistics-v1" ? t.GetProperty("values").GetArrayLength() : t.GetProperty("candidates").GetArrayLength();
        var ranges = GpuPartitions.Plan(count, devices.Length); int[][]? rows = kind == "game-world-v1" ? new int[32][] : null;
        int[]? values = kind == "research-statistics-v1" ? Values(t.GetProperty("values")) : null;
        int[] squares = new int[count]; long[][] stats = new long[count][];
        JsonElement[]? candidates = kind == "research-comparison-v1" ? t.GetProperty("candidates").EnumerateArray().ToArray() : null;
        int[]? benchmark = candidates is null ? null : Values(candidates.First(x => Str(x, "role") == "benchmark").GetProperty("values"));
        // One parallel body per range, so every device works at once; each writes only its own
        // offsets in rows, squares or stats.
        Parallel.ForEach(ranges, new ParallelOptions { MaxDegreeOfParallelism = ranges.Length }, range =>
        {
            GraphicsDevice device = devices[range.Device];
            try
            {
                switch (kind)
                {
                    case "game-world-v1":
                    {
                        using ReadWriteBuffer<int> result = device.AllocateReadWriteBuffer<int>(range.Count * 7);
                        // Only (revision-1)%16 enters the row formula, so the kernel gets 1..16.
                        // Revision 35 becomes 3, and both give tile 2.
                        int revision = (int)((Revision(t) - 1) % 16) + 1;
                        for (int start = 0; start < range.Count; start += batch) device.For(Math.Min(batch, range.Count - start), new WorldKernel(result, t.GetProperty("seed").GetInt32(), revision, range.Offset, start));
                        int[] packed = result.ToArray();
                        // Seven ints per row, in WorldRow's field order.
                        for (int i = 0; i < range.Count; i++) rows![range.Offset + i] = packed.AsSpan(i * 7, 7).ToArray();
                        break;
                    }
                    case "research-statistics-v1":
                        Squares(device, values!.AsSpan(range.Offset, range.Count).ToArray(), batch).CopyTo(squares, range.Offset);
                        break;
                    case "quadratic-benchmark-v1":
                    {
                        int seed = t.GetProperty("seed").GetInt32();
                        // Squares the same (i+seed)%997 inputs the CPU path uses.
                        Squares(device, Enumerable.Range(range.Offset, range.Count).Select(i => (i + seed) % 997).ToArray(), batch).CopyTo(squares, range.Offset);
                        break;
                    }
                    default:
                    {
                        int sign = Str(t, "direction") == "higher" ? 1 : -1;
                        // One single-thread dispatch per candidate in this range, writing five
                        // stats into a 5-int buffer.
                        for (int offset = range.Offset; offset < range.Offset + range.Count; offset++)
                        {
                            int[] candidateValues = Values(candidates![offset].GetProperty("values"));
                            using ReadOnlyBuffer<int> cv = device.AllocateReadOnlyBuffer(candidateValues);
                            using ReadOnlyBuffer<int> cb = device.AllocateReadOnlyBuffer(benchmark!);
                            using ReadWriteBuffer<int> result = device.AllocateReadWriteBuffer<int>(5);
                            device.For(1, new ComparisonKernel(cv, cb, result, candidateValues.Length, sign));
                            stats[offset] = result.ToArray().Select(x => (long)x).ToArray();
                        }
                        break;
                    }
                }
            }
            catch { throw new InvalidOperationException("GPU kernel failed on " + device.Name + ". No result submitted. Run Check GPUs or update this adapter's driver."); }
        });
        if (kind == "game-world-v1") return WorldResult(rows!, Revision(t));
        if (kind == "research-statistics-v1") return Statistics(t, values!, squares);
        if (kind == "quadratic-benchmark-v1") return new { checksum = squares.Sum(x => (long)x), samples = count };
        int cursor = 0;
        // Comparison invokes the calculator once per candidate in array order, so the cursor
        // returns stats[0], stats[1] and so on, matching the candidate offsets filled above.
        return Comparison(t, (_, _, _) => stats[cursor++]);
    }

    /// <summary>
    /// Squares values on one device in dispatches of at most batch items, stepping start so each
    /// dispatch covers a new slice; the output order matches the input.
    /// </summary>
    static int[] Squares(GraphicsDevice d, int[] values, int batch)
    {
        using ReadOnlyBuffer<int> input = d.AllocateReadOnlyBuffer(values); using ReadWriteBuffer<int> output = d.AllocateReadWriteBuffer<int>(values.Length);
        for (int start = 0; start < values.Length; start += batch) d.For(Math.Min(batch, values.Length - start), new SquareKernel(input, output, start));
        return output.ToArray();
    }
    /// <summary>
    /// Sums as long, because 256 squares of 100,000,000 would overflow an int.
    /// </summary>
    static object Statistics(JsonElement t, int[] values, int[] squares) => new { count = values.Length, sum = values.Sum(x => (long)x), sumOfSquares = squares.Sum(x => (long)x), reviewId = Str(t, "reviewId") };

    /// <summary>
    /// One 32-bit linear congruential step; the arithmetic wraps modulo 2^32, which every world
    /// generator relies on.
    /// </summary>
    static uint Next(uint seed) => unchecked(seed * 1664525u + 1013904223u);
    /// <summary>
    /// Row i of the small world task. All rows share one generator stream from the seed, and row i
    /// first skips the draws used by earlier rows: 5 per row before tile 4 (no biome draw) and 6
    /// from tile 4 on. With tile 2, row 3 skips 15 steps. Ranges are orchard 4..8, civic 3..5 and
    /// elevation 2..6.
    /// </summary>
    static int[] WorldRow(int seed, long revision, int i)
    {
        uint s = unchecked((uint)seed); int tile = (int)((revision - 1) % 16);
        for (int skip = 0; skip < i * (tile < 4 ? 5 : 6); skip++) s = Next(s);
        s = Next(s); int orchard = 4 + (int)(s % 5u);
        s = Next(s); int civic = 3 + (int)(s % 3u);
        s = Next(s); int elevation = 2 + (int)(s % 5u);
        s = Next(s); int exposure = (int)(s % 4);
        // The best score is 1080: orchard 6, civic 4, elevation on target and exposure 2.
        int score = 1000 - Math.Abs(orchard - 6) * 25 - Math.Abs(civic - 4) * 20 - Math.Abs(elevation - (tile < 4 ? 4 : 3)) * 15 + (exposure == 2 ? 80 : 0);
        int biome = 0;
        if (tile >= 4) { s = Next(s); biome = (int)(s % 4); }
        s = Next(s); int variant = (int)(s % 3);
        return [orchard, civic, elevation, exposure, biome, variant, score];
    }
    /// <summary>
    /// Takes the first row with the highest score and describes the revision's tile; unlike the
    /// large search, the fractions here are the raw small integers.
    /// </summary>
    static object WorldResult(int[][] rows, long revision)
    {
        int[] best = rows[0]; foreach (int[] r in rows) if (r[6] > best[6]) best = r;
        int tile = (int)((revision - 1) % 16);
        return new { semanticHash = "bounded-constraint-search-v1", revision, comparisons = 32, tile = new { tile, altitude = -67 + (tile % 4) * 14, acreage = 26 + (tile / 4) * 8, orchardFraction = best[0], civicFraction = best[1], elevationFraction = best[2], exposureBand = best[3], biome = new[] { "research-pavilion", "residence", "garden", "sculpture" }[best[4]], variant = best[5], score = best[6] } };
    }
    /// <summary>
    /// Builds the ranking and pairwise counts for a comparison task; calculate supplies the five
    /// stats per candidate, called in candidate order.
    /// </summary>
    static object Comparison(JsonElement t, Func<int[], int[], int, long[]> calculate)
    {
        int sign = Str(t, "direction") == "higher" ? 1 : -1;
        JsonElement[] candidates = t.GetProperty("candidates").EnumerateArray().ToArray();
        int[] b = Values(candidates.First(x => Str(x, "role") == "benchmark").GetProperty("values"));
        var stats = candidates.ToDictionary(x => Str(x, "id"), x => calculate(Values(x.GetProperty("values")), b, sign));
        var rows = candidates.Select(x =>
        {
            int[] v = Values(x.GetProperty("values")); var s = stats[Str(x, "id")];
            return new Ranking(Str(x, "id"), Str(x, "role"), v.Length, s[0], (int)s[1], (int)s[2]);
        }).ToList();
        // Ranks by mean without division, comparing a.Sum*c.Count with c.Sum*a.Count in the task's
        // direction and breaking ties by ordinal id. With direction "higher", means 5.0 and 4.0
        // put the 5.0 row first.
        rows.Sort((a, c) => { int r = (-sign * (a.Sum * c.Count - c.Sum * a.Count)).CompareTo(0); return r != 0 ? r : StringComparer.Ordinal.Compare(a.Id, c.Id); });
        // candidate is the best-ranked candidate row, not necessarily the first one in the input.
        var candidate = rows.First(r => r.Role == "candidate"); var benchmark = rows.First(r => r.Role == "benchmark");
        return new
        {
            reviewId = Str(t, "reviewId"), referenceHash = Str(t, "referenceHash"), direction = Str(t, "direction"), rows,
            pairwise = candidates.Where(x => Str(x, "role") == "candidate").Select(x =>
            {
                string id = Str(x, "id"); var s = stats[id];
                // benchmarkWins is pairs minus candidate wins minus ties, so 10 pairs with 6 wins
                // and 1 tie give 3.
                return new { id, candidateWins = s[3], benchmarkWins = b.Length - s[3] - s[4], pairs = b.Length, interpretation = "Empirical model comparison frequency only; paired identical model scenarios must be attested by the reviewer. Not a real-world success probability." };
            }),
            candidateId = candidate.Id, benchmarkId = benchmark.Id, candidateWins = sign * (candidate.Sum * benchmark.Count - benchmark.Sum * candidate.Count) > 0, complete = false
        };
    }

    /// <summary>
    /// Layout for GlobalMemoryStatusEx; Length must be set to the struct size before each call, as
    /// Memory and Telemetry do.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct MemoryStatus { public uint Length, Load; public ulong TotalPhysical, AvailablePhysical, TotalPage, AvailablePage, TotalVirtual, AvailableVirtual, Extended; }
    [StructLayout(LayoutKind.Sequential)] struct LastInput { public uint Size, Time; }
    /// <summary>
    /// Ac holds the AC line state; Activity treats 255 as unknown and 0 as running on battery.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct PowerStatus { public byte Ac, Flag, Percent, Reserved; public uint Life, FullLife; }
    /// <summary>
    /// 16-byte counter value with the status at offset 0 and the double at offset 8; only status 0
    /// or 1 is accepted by the readers.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)] struct CounterValue { [FieldOffset(0)] public uint Status; [FieldOffset(8)] public double Value; }
    /// <summary>
    /// One array entry: a pointer to the instance name followed by its value; CounterArray steps
    /// through the buffer by this struct's marshalled size.
    /// </summary>
    struct CounterItem { public IntPtr Name; public CounterValue Value; }

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInput info);
    [DllImport("kernel32.dll")] static extern bool GetSystemPowerStatus(out PowerStatus power);
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatus memory);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhOpenQueryW(string? source, UIntPtr data, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhAddEnglishCounterW(IntPtr query, string path, UIntPtr data, out IntPtr counter);
    [DllImport("pdh.dll")] static extern uint PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll")] static extern uint PdhCloseQuery(IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bytes, out uint count, IntPtr buffer);
    [DllImport("pdh.dll")] static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out CounterValue value);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] static extern uint CM_Locate_DevNodeW(out uint instance, string deviceId, uint flags);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint instance, uint flags);

    /// <summary>
    /// Counts found and started devices of the same fixed class by display name,
    /// case-insensitively, walking the same registry keys as PhysicalGpuInventory. Unlike that
    /// method, a vendor with more than 64 instances empties the whole answer, and any exception
    /// returns an empty map.
    /// </summary>
    static Dictionary<string, int> PhysicalGpuCounts()
    {
        try
        {
            using var pci = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI");
            if (pci is null) return [];
            string[] vendors = pci.GetSubKeyNames(); if (vendors.Length > 4096) return [];
            Dictionary<string, int> counts = new(StringComparer.OrdinalIgnoreCase);
            foreach (string vendor in vendors)
            {
                using var vendorKey = pci.OpenSubKey(vendor);
                if (vendorKey is null) continue;
                string[] instances = vendorKey.GetSubKeyNames();
                if (instances.Length > 64) return [];
                foreach (string instanceName in instances)
                {
                    using var instance = vendorKey.OpenSubKey(instanceName);
                    if (instance?.GetValue("ClassGUID") is not string classId || !classId.Equals("{4d36e968-e325-11ce-bfc1-08002be10318}", StringComparison.OrdinalIgnoreCase)) continue;
                    if (CM_Locate_DevNodeW(out uint device, @"PCI\" + vendor + "\\" + instanceName, 0) != 0 || CM_Get_DevNode_Status(out uint status, out uint _, device, 0) != 0 || (status & 0x00000008) == 0) continue;
                    string? raw = instance.GetValue("FriendlyName") as string ?? instance.GetValue("DeviceDesc") as string;
                    string? name = raw?.Split(';').Last().Trim();
                    if (string.IsNullOrWhiteSpace(name) || name.Length > 200) continue;
                    counts[name] = counts.GetValueOrDefault(name) + 1;
                }
            }
            return counts;
        }
        catch { return []; }
    }

    /// <summary>
    /// Reads all instances of a wildcard PDH counter into a name-to-value map, or returns null when
    /// the counter is missing or unreadable.
    /// </summary>
    static Dictionary<string, double>? CounterArray(IntPtr counter)
    {
        if (counter == IntPtr.Zero) return null;
        uint bytes = 0;
        // The first query intentionally probes the required buffer size.
        PdhGetFormattedCounterArrayW(counter, 0x00000200, ref bytes, out _, IntPtr.Zero);
        // A zero size means the probe returned nothing usable; sizes above 4 MiB are refused
        // rather than allocated.
        if (bytes == 0 || bytes > 4194304) return null;
        IntPtr buffer = Marshal.AllocHGlobal((int)bytes);
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, 0x00000200, ref bytes, out uint count, buffer) != 0) return null;
            Dictionary<string, double> result = []; int size = Marshal.SizeOf<CounterItem>();
            // count is bounded by how many items fit in the returned bytes before any entry is
            // read.
            if (count > bytes / size) return null;
            for (int index = 0; index < count; index++)
            {
                CounterItem item = Marshal.PtrToStructure<CounterItem>(buffer + index * size);
                // Names are copied to strings here, before the buffer is freed in finally;
                // non-finite values are dropped.
                if (item.Value.Status <= 1 && double.IsFinite(item.Value.Value) && Marshal.PtrToStringUni(item.Name) is string name) result[name] = item.Value.Value;
            }
            return result;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Windows telemetry from one PDH query, opened on first call with three counters: per-engine
    /// GPU utilisation, total processor time and per-adapter dedicated memory. CPU and engine
    /// values need a previous collection, so they are null until the second call. Dedicated memory
    /// is read on every successful collection.
    /// </summary>
    static object Telemetry()
    {
        if (!OperatingSystem.IsWindows()) return PortableTelemetry();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), old = telemetryAt;
        // Opening is attempted only once; if it fails, telemetryQuery stays zero and every later
        // call reports no samples.
        if (!telemetryStarted)
        {
            telemetryStarted = true;
            if (PdhOpenQueryW(null, UIntPtr.Zero, out telemetryQuery) == 0)
            {
                PdhAddEnglishCounterW(telemetryQuery, @"\GPU Engine(*)\Utilization Percentage", UIntPtr.Zero, out gpuCounter);
                PdhAddEnglishCounterW(telemetryQuery, @"\Processor(_Total)\% Processor Time", UIntPtr.Zero, out cpuCounter);
                PdhAddEnglishCounterW(telemetryQuery, @"\GPU Adapter Memory(*)\Dedicated Usage", UIntPtr.Zero, out vramCounter);
            }
        }
        bool sampled = telemetryQuery != IntPtr.Zero && PdhCollectQueryData(telemetryQuery) == 0;
        telemetryAt = now;
        double? cpu = sampled && old > 0 && PdhGetFormattedCounterValue(cpuCounter, 0x00000200, out _, out CounterValue cpuValue) == 0 && cpuValue.Status <= 1 ? Math.Clamp(cpuValue.Value, 0, 100) : null;
        var engine = sampled && old > 0 ? CounterArray(gpuCounter) : null;
        var memory = sampled ? CounterArray(vramCounter) : null;
        Dictionary<string, Dictionary<string, double>> byAdapter = [];
        if (engine is not null) foreach ((string raw, double value) in engine)
            {
                // Engine instance names are matched from the end, so any prefix is ignored.
                // "..._luid_0x00000000_0x0000abcd_phys_0_eng_3_engtype_3D" gives adapter
                // 0x00000000_0x0000abcd_phys_0 and engine "3:3D". Values for the same engine from
                // several instances are added.
                Match match = Regex.Match(raw, @"luid_(0x[0-9a-f]+_0x[0-9a-f]+)_phys_(\d+)_eng_(\d+)_engtype_(.+)$", RegexOptions.IgnoreCase);
                if (!match.Success) continue;
                string adapterId = match.Groups[1].Value + "_phys_" + match.Groups[2].Value;
                string engineId = match.Groups[3].Value + ":" + match.Groups[4].Value;
                if (!byAdapter.TryGetValue(adapterId, out var adapter)) byAdapter[adapterId] = adapter = [];
                adapter[engineId] = adapter.GetValueOrDefault(engineId) + Math.Max(0, value);
            }
        if (memory is not null) foreach (string raw in memory.Keys)
            {
                // Preserve residency even when that adapter has no 3D engine sample.
                Match match = Regex.Match(raw, @"^luid_(0x[0-9a-f]+_0x[0-9a-f]+_phys_\d+)$", RegexOptions.IgnoreCase);
                if (match.Success && !byAdapter.ContainsKey(match.Groups[1].Value)) byAdapter[match.Groups[1].Value] = [];
            }
        // usagePercent is the busiest engine's summed value clamped to 0..100; adapters known only
        // from memory counters report 0.
        var gpus = byAdapter.Select(kv => new
        {
            id = kv.Key,
            usagePercent = kv.Value.Count > 0 ? Math.Clamp(kv.Value.Values.Max(), 0, 100) : 0.0,
            dedicatedUsageBytes = memory is null ? null : memory.FirstOrDefault(x => x.Key == "luid_" + kv.Key) is var m && m.Key is not null ? m.Value : (double?)null,
            engines = kv.Value.Select(x => new { id = x.Key, usagePercent = Math.Clamp(x.Value, 0, 100) })
        }).ToArray();
        var rawMemory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        bool memoryOk = GlobalMemoryStatusEx(ref rawMemory);
        return new { sampledAtMs = now, intervalMs = old > 0 ? now - old : 0L, cpuUtilizationPercent = cpu, availableMemoryBytes = memoryOk ? rawMemory.AvailablePhysical : (ulong?)null, gpus, gpusObserved = gpus.Length != 0, temperatureCelsius = (double?)null, powerMilliwatts = (double?)null, source = "Windows PDH counters", note = "Whole-system GPU engines; busiest physical engine per adapter. Includes other applications; not miner-only GPU use." };
    }

    /// <summary>
    /// Total physical memory from GlobalMemoryStatusEx, or 0 when the call fails.
    /// </summary>
    static ulong Memory()
    {
        if (!OperatingSystem.IsWindows()) return PortableTotalMemory();
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        return GlobalMemoryStatusEx(ref memory) ? memory.TotalPhysical : 0;
    }
    /// <summary>
    /// Reports the foreground process name, milliseconds since last input and AC state; each part
    /// falls back independently to an empty name, null idle or null battery.
    /// </summary>
    static object Activity()
    {
        if (!OperatingSystem.IsWindows()) return PortableActivity();
        string activeApp = "";
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
            activeApp = Process.GetProcessById((int)pid).ProcessName + ".exe";
        }
        catch { }

        var info = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
        // The difference is cut to 32 bits, so it stays correct across tick-count wraparound. A
        // tick of 5 after wrapping and a last input at 4,294,967,290 give 11 ms.
        long? idle = GetLastInputInfo(ref info) ? unchecked((uint)(Environment.TickCount - info.Time)) : null;
        bool? onBattery = GetSystemPowerStatus(out var power) && power.Ac != 255 ? power.Ac == 0 : null;
        return new { activeApp, idleMs = idle, onBattery };
    }

    /// <summary>
    /// Returns the processor name from the first CentralProcessor registry key, trimmed, or null
    /// when missing or unreadable.
    /// </summary>
    static string? CpuName()
    {
        if (!OperatingSystem.IsWindows()) return PortableCpuName();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (key?.GetValue("ProcessorNameString") as string)?.Trim();
        }
        catch { return null; }
    }
}

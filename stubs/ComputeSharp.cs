// Stand-in for the ComputeSharp package (DirectX 12 compute shaders), which the NuGet registry here
// does not serve. It holds only the members that src/ calls. GraphicsDevice.For runs the shader on
// the CPU, once for each thread id, and QueryDevices lists one software adapter, as Direct3D 12
// always lists its software adapter; it is not hardware accelerated.
namespace ComputeSharp;

public interface IComputeShader { void Execute(); }

public enum DefaultThreadGroupSizes { X }

[AttributeUsage(AttributeTargets.Struct)]
public sealed class ThreadGroupSizeAttribute : Attribute { public ThreadGroupSizeAttribute(DefaultThreadGroupSizes sizes) { } }

[AttributeUsage(AttributeTargets.Struct)]
public sealed class GeneratedComputeShaderDescriptorAttribute : Attribute;

public static class ThreadIds
{
    // Thread-static: the program dispatches on several devices at once from Parallel.ForEach.
    [ThreadStatic] static int x;
    public static int X { get => x; internal set => x = value; }
}

public static class Hlsl
{
    public static int Min(int a, int b) => Math.Min(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Abs(int value) => Math.Abs(value);
}

/// <summary>An adapter's locally unique id, 8 bytes as in Direct3D 12.</summary>
public readonly record struct Luid(ulong Value);

public sealed class ReadOnlyBuffer<T>(T[] items) : IDisposable
{
    public T this[int index] => items[index];
    public void Dispose() { }
}

public sealed class ReadWriteBuffer<T>(T[] items) : IDisposable
{
    public T this[int index] { get => items[index]; set => items[index] = value; }
    public T[] ToArray() => [.. items];
    public void Dispose() { }
}

public sealed class GraphicsDevice : IDisposable
{
    public string Name => "Software adapter (CPU stand-in)";
    public bool IsHardwareAccelerated => false;
    public ulong DedicatedMemorySize => 0;
    public int ComputeUnits => Environment.ProcessorCount;
    public Luid Luid => default;
    public static IEnumerable<GraphicsDevice> QueryDevices(Func<GraphicsDevice, bool> predicate) => new[] { new GraphicsDevice() }.Where(predicate);
    public ReadOnlyBuffer<T> AllocateReadOnlyBuffer<T>(T[] source) => new([.. source]);
    public ReadWriteBuffer<T> AllocateReadWriteBuffer<T>(int length) => new(new T[length]);
    public void For<T>(int x, T shader) where T : struct, IComputeShader { for (int id = 0; id < x; id++) { ThreadIds.X = id; shader.Execute(); } }
    public void Dispose() { }
}

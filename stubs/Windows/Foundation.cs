// Stand-in for the parts of Windows.Foundation, Windows.Storage.Streams and
// System.Runtime.InteropServices.WindowsRuntime that the Bluetooth library calls.

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    /// <summary>Bytes as Windows hands them over.</summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class Buffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes { get; } = bytes;

        public uint Length => (uint)Bytes.Length;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] bytes) => new global::Windows.Storage.Streams.Buffer(bytes);

        public static byte[] ToArray(this IBuffer buffer) => [.. ((global::Windows.Storage.Streams.Buffer)buffer).Bytes];
    }
}

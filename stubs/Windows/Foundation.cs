/*
 * Stands in for the Windows Runtime plumbing the wrench library awaits and reads: Windows.Foundation
 * (IAsyncOperation<T>, TypedEventHandler), the GetAwaiter extension that lets C# await an operation
 * (System.WindowsRuntimeSystemExtensions), Windows.Storage.Streams (IBuffer, DataReader) and the
 * AsBuffer extension (System.Runtime.InteropServices.WindowsRuntime). An operation wraps a Task and a
 * buffer wraps a byte array.
 */
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;

        private AsyncOperation(Task<TResult> task) { this.task = task; }

        public Task<TResult> AsTask() => task;

        internal static IAsyncOperation<TResult> FromResult(TResult result) => new AsyncOperation<TResult>(Task.FromResult(result));
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes) { Bytes = bytes; }

        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataReader
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes) { this.bytes = bytes; }

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        public uint UnconsumedBufferLength => (uint)(bytes.Length - position);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    // Imported by the library but no member of it is used.
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation) => operation.AsTask().GetAwaiter();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);
    }
}

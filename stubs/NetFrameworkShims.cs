// Stand-ins for newer .NET members that .NET Framework 4.8 lacks and that neither Polyfill nor
// System.Memory supplies here.
namespace System.IO;

/// <summary>Stream members missing on .NET Framework 4.8.</summary>
internal static class StreamShims
{
    extension(Stream stream)
    {
        /// <summary>
        /// Writes the whole array asynchronously. Stands in for WriteAsync(ReadOnlyMemory&lt;byte&gt;, CancellationToken),
        /// which Polyfill offers only when ValueTask is available (System.Threading.Tasks.Extensions).
        /// </summary>
        public Task WriteAsync(byte[] buffer, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            return stream.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
        }
    }
}

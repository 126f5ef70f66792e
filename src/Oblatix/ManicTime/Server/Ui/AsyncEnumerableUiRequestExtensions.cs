/*
 * Writes an async sequence to a stream as newline-delimited JSON: each item is serialized with the
 * shared non-indented UI options and followed by one line feed, and the stream is flushed after
 * every item so a reader gets each record as it is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class AsyncEnumerableUiRequestExtensions
    {
        private static readonly byte[] NewLine = "\n"u8.ToArray();

        public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
        {
            await foreach(var item in items.WithCancellation(cancellationToken))
            {
                // Serializes using the declared type T, not the runtime type, so members found
                // only on a derived type are left out.
                await JsonSerializer.SerializeAsync(stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented);
                await stream.WriteAsync(NewLine, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
        }
    }
}

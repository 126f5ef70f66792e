/*
 * Writes console output and error entries as one JSON object per line, with an error field holding
 * the entry type name and a message field. Entries written with no line ending are buffered and
 * joined to later ones until a NewLine ending flushes them all. The lock keeps concurrent writers
 * from interleaving text in the shared buffer.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    using System;
    using Newtonsoft.Json;
    using System.Text;

    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                // Other entry types are dropped before buffering, so they never reach the JSON
                // output.
                if (entryType != ConsoleWriterEntryType.Output && entryType != ConsoleWriterEntryType.Error)
                {
                    return;
                }
                _continueOutputBuffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.NewLine:
                        Console.WriteLine(JsonConvert.SerializeObject(new { error = entryType.ToString(), message = _continueOutputBuffer.ToString() }));
                        _continueOutputBuffer.Clear();
                        break;
                    case ConsoleLineEnding.None:
                        break;
                    default:
                        // The entry has already been appended, so after this throw it stays in the
                        // buffer and goes out with the next flush.
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}

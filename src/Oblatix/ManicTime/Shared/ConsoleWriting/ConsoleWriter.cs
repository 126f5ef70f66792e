namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    using System;

    public enum ConsoleWriterEntryType
    {
        Output,
        Error,
    }

    public enum ConsoleLineEnding
    {
        None,
        NewLine,
    }

    public interface IConsoleWriterOutput
    {
        void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
    }

    /// <summary>Console output of the program; plain text unless another output is set.</summary>
    public static class ConsoleWriter
    {
        /// <summary>
        /// When this is set, every write goes to it, and it decides how to end lines.
        /// </summary>
        public static IConsoleWriterOutput? Output { get; set; }

        public static void Info(string text) => Write(ConsoleWriterEntryType.Output, text, ConsoleLineEnding.NewLine);

        public static void Write(ConsoleWriterEntryType entryType, string text, ConsoleLineEnding lineEnding)
        {
            if (Output != null)
                Output.Write(entryType, text, lineEnding);
            else
                Console.Write(lineEnding == ConsoleLineEnding.NewLine ? text + Environment.NewLine : text);
        }
    }
}

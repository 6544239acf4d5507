/*
 * Exception for a failed process run that keeps the exit code and output both as properties and in
 * the message text; the two detailed constructors build that text through one shared formatter.
 */
using System;

namespace Jalrivan.Common
{
    public class ProcessExecutionException : Exception
    {
        /// <summary>
        /// Leaves ExitCode at 0 and Output null, and the message is the base Exception default.
        /// </summary>
        public ProcessExecutionException()
        {
        }

        /// <summary>
        /// The message carries the exit code and output, for example "Run failed, ExitCode: 2,
        /// Output: err".
        /// </summary>
        public ProcessExecutionException(string message, int exitCode, string output) : base(FormatMessage(message, exitCode, output))
        {
            this.ExitCode = exitCode;
            this.Output = output;
        }

        public ProcessExecutionException(string message, int exitCode, string output, Exception innerException) : base(FormatMessage(message, exitCode, output), innerException)
        {
            this.ExitCode = exitCode;
            this.Output = output;
        }

        public int ExitCode { get; }
        public string Output { get; }

        private static string FormatMessage(string baseMessage, int exitCode, string output)
        {
            // A null output renders as nothing after the Output label.
            return $"{baseMessage}, {nameof(ExitCode)}: {exitCode}, {nameof(Output)}: {output}";
        }
    }
}

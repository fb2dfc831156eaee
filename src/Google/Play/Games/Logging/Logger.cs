using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// Writes one line per message to standard error, with the level and the name of the class
    /// that owns the logger.
    /// </summary>
    public sealed class Logger
    {
        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Names the logger after the class whose static field initializer calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType()
        {
            return new Logger(new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "?");
        }

        /// <summary>Joins the parts with spaces.</summary>
        public void Error(params string[] parts)
        {
            Write("ERROR", string.Join(" ", parts));
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} {_name}: {message}");
        }
    }
}

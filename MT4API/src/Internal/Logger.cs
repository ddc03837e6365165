/*
 * Prints timestamped console lines filtered by severity: each MsgType holds an int level that
 * indexes names, and Logger.write prints only when that level reaches the static Level, which
 * every Logger shares.
 */
using System;

namespace MT4API.Internal
{
    /// <summary>
    /// Severity of a log line; the expert names the level in force by its int.
    /// </summary>
    public sealed class MsgType
    {
        static readonly string[] names = { "DEBUG", "INFO", "WARNING", "ERROR" };
        public static readonly MsgType Info = new MsgType(1);
        public static readonly MsgType Error = new MsgType(3);

        internal readonly int level;

        MsgType(int level)
        {
            this.level = level;
        }

        public static MsgType fromInt(int level)
        {
            // Only 0 to 3, the indexes of names, are accepted; e.g. 4 throws here rather than
            // failing later in ToString.
            if (level < 0 || level >= names.Length)
                throw new ArgumentOutOfRangeException("logLevel", level, "Unknown log level.");
            return new MsgType(level);
        }

        public override string ToString()
        {
            return names[level];
        }
    }

    /// <summary>
    /// Writes lines at or above Level to the console.
    /// </summary>
    public class Logger
    {
        public static MsgType Level = MsgType.Info;

        readonly string name;

        public Logger(string name)
        {
            this.name = name;
        }

        public void error(string text)
        {
            write(MsgType.Error, text);
        }

        internal void info(string text)
        {
            write(MsgType.Info, text);
        }

        void write(MsgType type, string text)
        {
            // Types are compared by their int because fromInt makes fresh instances; at the
            // default Level of 1, info and error print.
            if (type.level >= Level.level)
                Console.WriteLine("{0:HH:mm:ss} {1} {2}: {3}", DateTime.Now, type, name, text);
        }
    }
}

// A plain stand-in for the native CLIInfinity engine and the server behind it, which can't be
// had. It never opens a socket and does no video.

using System;

namespace CLIInfinity
{
    public enum CLILoggerLevel
    {
        NONE
    }

    /// <summary>
    /// Writes the program's warnings to standard error until the level is set to NONE; setting a
    /// level by text turns them on again.
    /// </summary>
    public static class CLILogger
    {
        private static bool _isSilent;

        public static void Warn(string message)
        {
            if (!_isSilent)
                Console.Error.WriteLine("WARN " + message);
        }

        public static void SetLogLevel(string levels)
        {
            _isSilent = false;
        }

        public static void SetLogLevel(CLILoggerLevel level)
        {
            _isSilent = level == CLILoggerLevel.NONE;
        }

        /// <summary>
        /// The stand-in keeps no log file, so there is nothing to close.
        /// </summary>
        public static void Destroy()
        {
        }
    }
}

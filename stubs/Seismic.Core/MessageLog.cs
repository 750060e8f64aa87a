// Stand-in for the unpublished Seismic.Core library: only the members that Daq.Library calls.
using System;

namespace Seismic.Core
{
    public enum LogMessageType
    {
        Normal,
        Information,
        Warning,
        Alarm,
        Error
    }

    /// <summary>
    /// Writes each message as one line (time, type, text) to standard error.
    /// </summary>
    public static class MessageLog
    {
        public static void AddMessage(DateTime time, LogMessageType type, string message)
        {
            Console.Error.WriteLine($"{time:O} {type} {message}");
        }
    }
}

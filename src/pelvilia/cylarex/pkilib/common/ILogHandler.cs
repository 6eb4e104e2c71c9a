using System;
using System.Diagnostics;

namespace pelvilia.cylarex.pkilib.common
{
    /// <summary>
    /// What the library and the cmdlets call on Dbg.log.
    /// </summary>
    public interface ILogHandler
    {
        LogLevel Level { get; set; }
        void Trace(object msg, params object[] pms);
        void Debug(object msg, params object[] pms);
        void Warn(object msg, params object[] pms);
        void Err(object msg, params object[] pms);
        void Exception(Exception ex, string msg, StackTrace st = null);
        /// <summary>Holds messages until StopBuffering, e.g. while another thread logs.</summary>
        void StartBuffering();
        /// <summary>Writes the held messages and ends buffering.</summary>
        void StopBuffering();
    }

    /// <summary>
    /// Levels in ascending order.
    /// </summary>
    public enum LogLevel
    {
        trace = 0,
        debug = 1,
        info = 2,
        warn = 3,
    }
}

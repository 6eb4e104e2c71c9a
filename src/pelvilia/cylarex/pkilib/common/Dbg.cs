using System.Collections.Generic;

namespace pelvilia.cylarex.pkilib.common
{
    /// <summary>
    /// The library's logging hook: a stack of log handlers. Each cmdlet pushes its own handler and
    /// pops it when done; log is the handler on top, and setting it replaces the top.
    /// </summary>
    public static class Dbg
    {
        private static readonly Stack<ILogHandler> handlers = new Stack<ILogHandler>();
        private static readonly object sync = new object();

        public static ILogHandler log
        {
            get
            {
                lock (sync)
                {
                    return handlers.Count > 0 ? handlers.Peek() : NullLogHandler.Instance;
                }
            }
            set
            {
                lock (sync)
                {
                    if (handlers.Count > 0)
                        handlers.Pop();
                    handlers.Push(value);
                }
            }
        }

        public static void Push(ILogHandler handler)
        {
            lock (sync)
            {
                handlers.Push(handler);
            }
        }

        public static ILogHandler Pop()
        {
            lock (sync)
            {
                return handlers.Count > 0 ? handlers.Pop() : null;
            }
        }

        /// <summary>All pushed handlers, top first.</summary>
        public static ILogHandler[] Handlers
        {
            get
            {
                lock (sync)
                {
                    return handlers.ToArray();
                }
            }
        }

        public static ILogHandler Peek()
        {
            lock (sync)
            {
                return handlers.Count > 0 ? handlers.Peek() : null;
            }
        }
    }

    /// <summary>
    /// Used while no cmdlet has pushed a handler: drops every message.
    /// </summary>
    internal class NullLogHandler : ILogHandler
    {
        internal static readonly NullLogHandler Instance = new NullLogHandler();
        public LogLevel Level { get; set; } = LogLevel.warn;
        public void Trace(object msg, params object[] pms) { }
        public void Debug(object msg, params object[] pms) { }
        public void Warn(object msg, params object[] pms) { }
        public void Err(object msg, params object[] pms) { }
        public void Exception(System.Exception ex, string msg, System.Diagnostics.StackTrace st = null) { }
        public void StartBuffering() { }
        public void StopBuffering() { }
    }
}

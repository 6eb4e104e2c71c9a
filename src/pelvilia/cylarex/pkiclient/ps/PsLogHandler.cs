/*
 * Adapts the library's ILogHandler to PowerShell streams for one cmdlet. Trace and debug messages
 * go to the verbose stream, info to the information stream, warnings to the warning stream and
 * errors to error records. Trace, Debug, Info and Warn are dropped below Level, while the error
 * methods always write and the Terminate variants throw through ThrowTerminatingError. Messages
 * sent through Emit can be held while buffering is on and replayed by StopBuffering. When the
 * cmdlet may not write, Emit retries through the other handlers in Dbg.Handlers.
 */
using System;
using System.Diagnostics;
using System.Management.Automation;
using System.ComponentModel;

namespace pelvilia.cylarex.pkiclient.ps
{
    public class PsLogHandler : pkilib.common.ILogHandler
    {
        public PsLogHandler() { }
        /// <summary>
        /// The cmdlets create their handler here, starting at debug level, and ExtraVerbose lowers
        /// it to trace. The public constructor leaves cmdlet unset.
        /// </summary>
        internal PsLogHandler(Cmdlet cmd)
        {
            this.cmdlet = cmd;
            this.Level = pkilib.common.LogLevel.debug;
        }

        private static string NullStr = "(null)";
        public Cmdlet cmdlet { get; set; }
        public pkilib.common.LogLevel Level { get; set; }

        string GetObjStr(object o)
        {
            if (o == null)
                return NullStr;
            else
                return o.ToString();
        }


        public void Trace(object msg, params object[] pms)
        {
            // Each level method returns early when Level is above its own level, so raising Level
            // silences the lower-level methods.
            if (Level > pkilib.common.LogLevel.trace) return;
            Emit(c => c.WriteVerbose(string.Format(GetObjStr(msg), pms)));
        }
        public void Debug(object msg, params object[] pms)
        {
            if (Level > pkilib.common.LogLevel.debug) return;
            // Debug shares the verbose stream with Trace, so both show only when PowerShell's
            // verbose output is enabled.
            Emit(c => c.WriteVerbose(string.Format(GetObjStr(msg), pms)));
        }
        public void Info(object msg, params object[] pms)
        {
            if (Level > pkilib.common.LogLevel.info) return;
            Emit(c => c.WriteInformation(new InformationRecord(string.Format(GetObjStr(msg), pms), "yeah")));
        }
        public void Warn(object msg, params object[] pms)
        {
            if (Level > pkilib.common.LogLevel.warn) return;
            Emit(c => c.WriteWarning(string.Format(GetObjStr(msg), pms)));
        }

        public void Err(object msg, params object[] pms)
        {
            // Only this Err overload goes through Emit. The overload taking an exception and the
            // argument variants write to the cmdlet directly and bypass buffering.
            Emit(c => c.WriteError(new ErrorRecord(new Exception(string.Format(GetObjStr(msg), pms)), "0", ErrorCategory.NotSpecified, null)));
        }

        public void ErrTerminate(object msg, params object[] pms)
        {
            // ThrowTerminatingError throws, so the caller's following lines do not run.
            cmdlet.ThrowTerminatingError(new ErrorRecord(new Exception(string.Format(GetObjStr(msg), pms)), "0", ErrorCategory.NotSpecified, null));
        }

        public void Err(Exception ex, object msg, params object[] pms)
        {
            cmdlet.WriteError(new ErrorRecord(new Exception(string.Format(GetObjStr(msg), pms), ex), "0", ErrorCategory.NotSpecified, null) );
        }

        public void ErrTerminate(Exception ex, object msg, params object[] pms)
        {
            cmdlet.ThrowTerminatingError(new ErrorRecord(new Exception(string.Format(GetObjStr(msg), pms), ex), "0", ErrorCategory.NotSpecified, null));
        }

        public void ErrArgument(object msg, params object[] pms)
        {
            cmdlet.WriteError(new ErrorRecord(new ArgumentException(string.Format(GetObjStr(msg), pms)), "0", ErrorCategory.InvalidArgument, null));
        }
        public void ErrArgumentTerminate(object msg, params object[] pms)
        {
            cmdlet.ThrowTerminatingError(new ErrorRecord(new ArgumentException(string.Format(GetObjStr(msg), pms)), "0", ErrorCategory.InvalidArgument, null));
        }

        private void Write(string lvl, string msg, params object[] pms)
        {
            DateTime now = DateTime.Now;
            var str = string.Format("{0} {1} {2}", now.ToString("s"), lvl, msg);
            Console.WriteLine(str, pms);
        }

        public void Blank()
        {
            // Writes an empty console line rather than a PowerShell stream, so buffering does not
            // hold it.
            Console.WriteLine("");
        }

        public void Exception(Exception ex, string msg, StackTrace st = null)
        {
            // Writes the message, then one group of error records for each exception in the
            // InnerException chain, outermost first. Each group has the type, message and HResult,
            // then the source and stack trace when present.
            Err("{0}", msg);
            Exception e = ex;
            Blank();
            while (e != null)
            {
                Err("[{0}] {1} (hresult: {2})", e.GetType().Name, e.Message, e.HResult);
                if (!String.IsNullOrWhiteSpace(e.Source))
                    Err(e.Source);
                if (!String.IsNullOrWhiteSpace(e.StackTrace))
                    Err(e.StackTrace);
                e = e.InnerException;
                Blank();
            }
        }
        public void ExceptionWarn(Exception ex, string msg, StackTrace st = null)
        {
            string fn = "";
            StackFrame sf = null;
            if (st != null)
                sf = st.GetFrame(0);
            // Without a stack trace, or without file and line info (the frame then formats as
            // ": 0"), the location suffix is dropped.
            if (sf != null)
                fn = string.Format("{0}: {1}", st.GetFrame(0).GetFileName(), st.GetFrame(0).GetFileLineNumber());
            if (fn != "" && fn != ": 0")
                fn = " at: " + fn;
            else
                fn = "";
            // msg is passed as a format argument, so braces inside it are not parsed. The chain
            // below is written as in Exception, but as warnings.
            Warn("{0}{1}", msg, fn);
            Exception e = ex;
            Blank();
            while (e != null)
            {
                Warn("[{0}] {1} (hresult: {2})", e.GetType().Name, e.Message, e.HResult);
                if (!String.IsNullOrWhiteSpace(e.Source))
                    Warn(e.Source);
                if (!String.IsNullOrWhiteSpace(e.StackTrace))
                    Warn(e.StackTrace);
                e = e.InnerException;
                Blank();
            }
        }

        private const string ComNotInstalledMsg = "The CA administration COM objects (certadm) are not installed on this machine.";

        public void ErrComNotInstalled()
        {
            Err(ComNotInstalledMsg);
        }

        public void ErrComNotInstalledTerminate()
        {
            ErrTerminate(ComNotInstalledMsg);
        }

        /// <summary>
        /// Holds pending writes, and the list also serves as the lock for the buffering flag.
        /// </summary>
        private readonly System.Collections.Generic.List<Action<Cmdlet>> buffer = new System.Collections.Generic.List<Action<Cmdlet>>();
        private bool buffering;

        /// <summary>
        /// While buffering, messages (which may come from threads other than the pipeline's, where
        /// the cmdlet must not write) are held and written in order on StopBuffering.
        /// </summary>
        public void StartBuffering()
        {
            lock (buffer) buffering = true;
        }

        public void StopBuffering()
        {
            Action<Cmdlet>[] held;
            lock (buffer)
            {
                buffering = false;
                held = buffer.ToArray();
                buffer.Clear();
            }
            // Replay happens outside the lock on the calling thread, which must be a thread the
            // cmdlet may write from.
            foreach (var a in held) a(cmdlet);
        }

        private void Emit(Action<Cmdlet> write)
        {
            // Only the flag check and the append are locked; the write itself happens outside the
            // lock.
            lock (buffer)
            {
                if (buffering)
                {
                    buffer.Add(write);
                    return;
                }
            }
            try
            {
                write(cmdlet);
            }
            catch (PSInvalidOperationException)
            {
                // In a pipeline of this module's cmdlets every command pushes its handler, so the
                // top one may belong to a command that is not running now: the message goes to the
                // next handler whose cmdlet may write.
                foreach (var h in pkilib.common.Dbg.Handlers)
                {
                    // Skips this handler, which just failed, and any handler that is not a
                    // PsLogHandler.
                    if (h == this || !(h is PsLogHandler ph)) continue;
                    try { write(ph.cmdlet); return; }
                    catch (PSInvalidOperationException) { }
                }
                // Rethrows the first failure when no other handler could write the message.
                throw;
            }
        }

        /// <summary>
        /// Returns the exception without throwing it, keeping the Win32 error code in the inner
        /// exception.
        /// </summary>
        public Exception Win32Exception(string msg, int errorcode)
        {
            return new Exception(msg, new Win32Exception(errorcode));
        }
    }
}

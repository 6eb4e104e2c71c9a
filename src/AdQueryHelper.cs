/*
 * Runs a caller's delegate and turns its exceptions into calls on the PowerShell log handler,
 * returning a fallback value instead. Pipeline closed and stopped exceptions are rethrown so
 * PowerShell can end the pipeline.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkiclient.ps.commands 
{ 
    /// <summary>
    /// Command execution related methods.
    /// </summary>
    internal class AdQueryHelper<T> where T : class
    {
        /// <summary>
        /// Each TryFunction reassigns it from Dbg.log before use.
        /// </summary>
        private PsLogHandler l;

        /// <summary>
        /// Returns expr's result, or null after a handled exception is logged and the log call
        /// returns.
        /// </summary>
        public T TryFunction(Func<T> expr)
        {
            // The cast sits outside the try, so a log of another type throws InvalidCastException
            // before expr runs.
            l = (PsLogHandler)Dbg.log;
            try { return expr(); }
            catch(PipelineClosedException) { throw; }
            catch(PipelineStoppedException) { throw; }
            catch(UserArgumentException e) { 
                l.ErrArgumentTerminate(e.Message);
            }
            catch(CertAdminComNotInstalledException) {
                l.ErrComNotInstalledTerminate();
            }
            catch(InvalidColumnException e) {
                l.Err("Invalid column: " + e.Message);
            }
            catch(Exception e) {
                l.Exception(e, "Error: " + e.Message, null);
            }
            return null;
        }

        /// <summary>
        /// Same handling for sequences, but the fallback is an empty list, so callers can enumerate
        /// without a null check.
        /// </summary>
        public IEnumerable<T> TryFunction(Func<IEnumerable<T>> expr)
        {
            l = (PsLogHandler)Dbg.log;
            // A lazy sequence that throws later, during enumeration, escapes these handlers.
            try { return expr(); }
            catch(PipelineClosedException) { throw; }
            catch(PipelineStoppedException) { throw; }
            catch(UserArgumentException e) { 
                l.ErrArgumentTerminate(e.Message);
            }
            catch(CertAdminComNotInstalledException) {
                l.ErrComNotInstalledTerminate();
            }
            catch(InvalidColumnException e) {
                l.Err("Invalid column: " + e.Message);
            }
            catch(Exception e) {
                l.Exception(e, "Error: " + e.Message, null);
            }
            return new List<T>();
        }

    }
}

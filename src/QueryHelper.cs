/*
 * Runs a delegate and converts library exceptions into messages on the handler currently installed
 * as Dbg.log, returning an empty result instead of throwing. Pipeline-closed and pipeline-stopped
 * exceptions pass through so PowerShell can end the pipeline. The single-value overload returns
 * default, which is null for the class type T, and the sequence overload returns an empty list.
 */
using System;
using System.Collections.Generic;
using pelvilia.cylarex.pkilib;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    internal class QueryHelper<T> where T : class
    {
        PsLogHandler l;

        public T TryFunction(Func<T> expr)
        {
            T res;
            // The cast requires Dbg.log to be a PsLogHandler, such as the one BasePsCmdlet pushes.
            // It is read on every call, so it follows whichever handler is on top.
            l = (PsLogHandler) Dbg.log;
            try
            {
                res = expr();
            }
            catch (System.Management.Automation.PipelineClosedException ex)
            {
                throw ex;
            }
            catch (System.Management.Automation.PipelineStoppedException ex)
            {
                throw ex;
            }
            catch (UserArgumentException ex)
            {
                l.ErrArgument(ex.Message);
                return default;
            }
            catch (CertAdminComNotInstalledException ex)
            {
                l.ErrComNotInstalled();
                return default;
            }
            catch (InvalidColumnException ex)
            {
                l.Err("Invalid column: " + ex.Message);
                return default;
            }
            catch (ConnectionException ex)
            {
                l.Err("Connection error: " + ex.Message);
                return default;
            }
            catch(Exception ex)
            {
                // When the handler's level is below warn, the full exception is logged; otherwise
                // only its message is.
                if (l.Level < LogLevel.warn)
                    l.Exception(ex, "Error: " + ex.Message);
                else
                    l.Err(ex.Message);
                return default;
            }
            return res;
        }

        public IEnumerable<T> TryFunction(Func<IEnumerable<T>> expr)
        {
            IEnumerable<T> res;
            l = (PsLogHandler)Dbg.log;
            try
            {
                // Only exceptions thrown while expr itself runs are caught. A lazily evaluated
                // sequence that fails during later enumeration escapes this handler.
                res = expr();
            }
            catch (System.Management.Automation.PipelineClosedException ex)
            {
                throw ex;
            }
            catch (System.Management.Automation.PipelineStoppedException ex)
            {
                throw ex;
            }
            catch (UserArgumentException ex)
            {
                l.ErrArgument(ex.Message);
                return new List<T>();
            }
            catch (CertAdminComNotInstalledException ex)
            {
                l.ErrComNotInstalled();
                return new List<T>();
            }
            catch (InvalidColumnException ex)
            {
                l.Err("Invalid column: " + ex.Message);
                return new List<T>();
            }
            catch (Exception ex)
            {
                if (l.Level < LogLevel.warn)
                    l.Exception(ex, "Error: " + ex.Message);
                else
                    l.Err(ex.Message);
                return new List<T>();
            }
            return res;
        }
    }
}

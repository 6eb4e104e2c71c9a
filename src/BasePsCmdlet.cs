/*
 * Serves as the common base for the module's cmdlets. At pipeline start it installs a log handler
 * on the Dbg logging stack, sets its level from -Verbose or -ExtraVerbose, and fetches the
 * PkiManager with connection settings cleared. Write runs a value-producing delegate and turns
 * known library exceptions into logged errors rather than terminating the pipeline. ResolvePath
 * temporarily sets the process working directory to the PowerShell location so that relative paths
 * resolve against it. Dispose removes the handler from the logging stack only if it is still on
 * top.
 */
using System;
using System.Management.Automation;
using pelvilia.cylarex.pkilib;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    public class BasePsCmdlet : PSCmdlet, IDisposable
    {
        protected PsLogHandler l;
        protected PkiManager pm;
        protected bool _verbose;
        protected bool _extraverbose;

        // To detect redundant calls
        private bool disposedValue;

        [Parameter(Mandatory = false, HelpMessage = "Debug output")]
        public SwitchParameter ExtraVerbose
        {
            get { return _extraverbose; }
            set { _extraverbose = value; }
        }

        protected string currentAction = null; 

        protected override void BeginProcessing()
		{
			base.BeginProcessing();
            l = new PsLogHandler(this);
            
            // Pushing the handler makes Dbg.log route library logging through this cmdlet, and
            // Dispose pops it again.
            Dbg.Push(l);

            // Verbose is a common parameter, so it is detected through the bound parameters.
            // ExtraVerbose is checked second, so trace wins over debug when both are set.
            _verbose = MyInvocation.BoundParameters.ContainsKey("Verbose");
            if (_verbose)
                l.Level = LogLevel.debug;
            if (_extraverbose)
                l.Level = LogLevel.trace;
            Dbg.log.Trace("BasePsCmdlet.BeginProcessing()");
            pm = PkiManager.GetManager();
			pm.UserDomain = false;
			pm.Domain = null;
			pm.DomainController = null;
			pm.Site = null;

			if (l == null || pm == null)
			{
				ApplicationException ex = new ApplicationException("Initialization failed");
				ErrorRecord rec = new ErrorRecord(ex, "error", ErrorCategory.ResourceUnavailable, this);
				WriteError(rec);
			}
		}

		protected override void EndProcessing()
		{
			base.EndProcessing();
            Dbg.log.Trace("BasePsCmdlet.EndProcessing()");
        }

        /// <summary>
        /// Evaluates expr inside the try so that exceptions raised while producing the value are
        /// caught. Pipeline-closed and pipeline-stopped exceptions propagate so PowerShell can stop
        /// the pipeline; other exceptions are logged and nothing is written. asList is passed to
        /// WriteObject as its enumerate flag.
        /// </summary>
        protected void Write<T>(Func<T> expr, bool asList = false)
        {
            try
            {
                WriteObject(expr(), asList);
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
            }
            catch (CertAdminComNotInstalledException ex)
            {
                l.ErrComNotInstalled();
            }
            catch (InvalidColumnException ex)
            {
                l.Err("Invalid column: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                l.Err("Access denied. " + ex.Message);
            }
            catch (Exception ex)
            {
                // The full exception is logged only under -Verbose or -ExtraVerbose, with
                // currentAction, as set by the derived cmdlet, naming what failed.
                if (_verbose || _extraverbose)
                    l.Exception(ex, "Error " + currentAction + ": " + ex.Message);
                else
                    l.Err(ex.Message);
            }
        }

        /// <summary>
        /// Holds the process directory saved by PushCwd; null means no push is outstanding, and
        /// PopCwd requires one.
        /// </summary>
        protected string oldPath = null; 
        /// <summary>
        /// PushCwd and PopCwd bracket the call because the PowerShell current location is not the
        /// process working directory. The finally block restores it even if resolution throws.
        /// </summary>
        protected string ResolvePath(string path, bool failIfNotExists = true)
        {
            PushCwd();
            try
            {
                return pm.ResolvePath(path, failIfNotExists);
            }
            finally
            {
                PopCwd();
            }
        }
        /// <summary>
        /// Only one level is saved, so a second push before a pop overwrites oldPath; calls must
        /// alternate.
        /// </summary>
        protected void PushCwd()
        {
            oldPath = Environment.CurrentDirectory;
            Environment.CurrentDirectory = base.SessionState.Path.CurrentFileSystemLocation.Path;
        }
        protected void PopCwd()
        {
            if (oldPath == null)
                throw new InvalidOperationException(message:"Can't pop Cwd before push!");
            Environment.CurrentDirectory = oldPath;
            oldPath = null; 
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The handler is popped only when it is on top, so a handler pushed later is
                    // not removed.
                    if (l == Dbg.Peek())
                        Dbg.Pop();                    
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

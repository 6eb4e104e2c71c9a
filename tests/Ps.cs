using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

// Cmdlets share the library's static log stack: run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pelvilia.cylarex.pkiclient.ps.Tests
{
    /// <summary>What one script run gave: output, error and warning texts.</summary>
    public class PsResult
    {
        public List<PSObject> Out = new List<PSObject>();
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
        public string Text => string.Join("\n", Out.Select(o => o?.ToString()));
    }

    /// <summary>
    /// Imports the built module into an in-process runspace and runs a script as a user types it.
    /// </summary>
    public static class Ps
    {
        public static readonly string Module = Path.Combine(AppContext.BaseDirectory, "pelvilia.cylarex.pkiclient.ps.dll");

        public static PsResult Run(string script, string cwd = null)
        {
            var r = new PsResult();
            using var ps = PowerShell.Create();
            ps.AddScript($"Import-Module '{Module}'; " + (cwd == null ? "" : $"Set-Location '{cwd}'; ") + script);
            try
            {
                r.Out.AddRange(ps.Invoke());
            }
            catch (RuntimeException ex)
            {
                r.Errors.Add(ex.Message);
            }
            r.Errors.AddRange(ps.Streams.Error.Select(e => e.ToString()));
            r.Warnings.AddRange(ps.Streams.Warning.Select(w => w.Message));
            return r;
        }

        /// <summary>A new empty folder for a test's files.</summary>
        public static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "zpki-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}

/*
 * Defines a cmdlet that writes the manager's answer to whether the current user is an
 * administrator, routing any failure through Write's error handling with currentAction naming the
 * check.
 */
using System.Management.Automation;
using pelvilia.cylarex.pkilib;
using pelvilia.cylarex.pkilib.cert;
using pelvilia.cylarex.pkilib.common;

namespace pelvilia.cylarex.pkiclient.ps.commands
{
    [Cmdlet(VerbsDiagnostic.Test, "ZPkiIsAdmin")]
    [OutputType(typeof(string))]
    public class TestPkiIsAdmin : BasePsCmdlet
    {
        protected override void ProcessRecord()
        {
            currentAction = "Test if user is admin";
            Write(() => PkiManager.GetManager().IsCurrentUserAdmin(), false);
        }
    }
}

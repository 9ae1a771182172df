namespace Torritix.D3.Rules
{
    using System;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices;
    using Torritix.D3.Core.Common;

    /// <summary>
    /// Main class for the rule checking if a system is in OOBE.
    /// </summary>
    public class SystemOobeInProgress : IRule
    {
        /// <summary>
        /// Return if OOBE has completed.
        /// </summary>
        /// <param name="oobeCompleteResult">Receives the OOBE completion state.</param>
        /// <returns>True if the call succeeded.</returns>
        [DllImport("Kernel32.dll", EntryPoint = "OOBEComplete", SetLastError = true)]
        public static extern bool OOBEComplete(ref IntPtr oobeCompleteResult);

        /// <summary>
        /// Main method to check if the OS is in OOBE.
        /// </summary>
        /// <param name="context">Context passed by D3Client.</param>
        /// <returns>A task that returns status of the rule: Success while OOBE is in progress.</returns>
        public async Task<RulesetResult> Execute(PluginContext context)
        {
            RulesetResult result = new RulesetResult();

            // Not in OOBE by default
            result.Outcome = Outcome.Failed;

            IntPtr oobeComplete = IntPtr.Zero;

            // Check whether OOBE has been completed
            OOBEComplete(ref oobeComplete);

            if (oobeComplete.ToInt32() == 0)
            {
                result.Outcome = Outcome.Success;
            }

            return result;
        }
    }
}

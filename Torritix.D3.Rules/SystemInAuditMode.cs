namespace Torritix.D3.Rules
{
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using Torritix.D3.Core.Common;

    /// <summary>
    /// Class for the rule which checks if the OS is in audit mode.    
    /// </summary>
    public class SystemInAuditMode : IRule
    {
        private const string ImageStateComplete = "IMAGE_STATE_COMPLETE";

        /// <summary>
        /// Main method to check if the OS is in audit mode.
        /// </summary>
        /// <param name="context">Context passed by D3Client.</param>
        /// <returns>A task that returns status of the rule: Success while the OS is in audit mode.</returns>
        public async Task<RulesetResult> Execute(PluginContext context)
        {
            RulesetResult result = new RulesetResult();
            result.Outcome = Outcome.Failed;

            RegistryKey osImageStateKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", false);

            if (osImageStateKey == null)
            {
                return result;
            }

            string imageStateValue = (string)osImageStateKey.GetValue("ImageState");
            osImageStateKey.Close();

            if (imageStateValue != null && imageStateValue == ImageStateComplete)
            {
                return result;
            }

            result.Outcome = Outcome.Success;
            return result;
        }
    }
}

using System.Threading.Tasks;

namespace Torritix.D3.Core.Common
{
    /// <summary>
    /// Defines a set of methods that would be required to create 
    /// a concrete implementation of a NEON Plugin rule.
    /// </summary>
    public interface IRule
    {
        /// <summary>
        /// Execute the rule against the specified PluginContext. All rules
        /// must implement the Execute method that returns out a RuleSetResult.
        /// </summary>
        /// <param name="context">Plugin's context</param>
        /// <returns>RuleSetResult that indicates if the rule succeeded or failed.</returns>
        Task<RulesetResult> Execute(PluginContext context);
    }
}

using System.Collections.Generic;

namespace Torritix.D3.Core.Common
{
    /// <summary>
    /// The result of a rule or a plugin task run.
    /// </summary>
    public class RulesetResult
    {
        public RulesetResult() : this(Outcome.Passed)
        {
        }

        public RulesetResult(Outcome outcome)
        {
            Outcome = outcome;
        }

        public Outcome Outcome { get; set; }

        public List<string> ErrorMessages { get; set; } = new List<string>();

        /// <summary>
        /// True when the outcome is a successful one.
        /// </summary>
        public bool Passed => Outcome == Outcome.Passed || Outcome == Outcome.Complete || Outcome == Outcome.Changed;
    }

    /// <summary>
    /// A result that carries the entity the run produced.
    /// </summary>
    public class RulesetResult<T> : RulesetResult
    {
        public RulesetResult()
        {
        }

        public RulesetResult(Outcome outcome) : base(outcome)
        {
        }

        public T Entity { get; set; }
    }
}

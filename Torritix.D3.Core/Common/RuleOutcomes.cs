using System;

namespace Torritix.D3.Core.Common
{
    [Flags]
    public enum RuleOutcomes
    {
        /// <summary>
        /// Rule execution failed
        /// </summary>
        Failed = 1 << 0, //1
        /// <summary>
        /// Rule execution successful
        /// </summary>
        Passed = 1 << 1, //2
        /// <summary>
        /// Rule execution failed as there was an execption in the plugin
        /// </summary>
        TechnicalError = 1 << 2, //4
        /// <summary>
        /// rule not execution as the validations failed
        /// </summary>
        ValidationError = 1 << 3, //8
        /// <summary>
        /// failure
        /// </summary>
        RuleFailure = 1 << 4, //16
        /// <summary>
        /// rule was not executed as it has unmet conditions
        /// </summary>
        NotExecuted = 1 << 5, //32
        /// <summary>
        /// plugin used in the rule doesn't exist
        /// </summary>
        PluginDoesNotExist = 1 << 6, //64
        /// <summary>
        /// multiple rules in a task group, the last one supports the msg template and the previous one have a message
        /// So the rule is not executed
        /// </summary>
        NewerTaskSupportsSameMessageTemplate = 1 << 7, // 128 newer rule supports the same message template
        /// <summary>
        /// When a rule fails, if the last rule supports and has a msg or ignore rule for the same message template - exception 
        /// Then stop execution, since the higher priority message must be served.
        /// </summary>
        BlockingHigherPriorityMessageExists = 1 << 8 //256
    }
}

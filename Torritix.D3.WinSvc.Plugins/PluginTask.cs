using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Task = System.Threading.Tasks.Task;

namespace Torritix.D3.WinSvc.Plugins
{
	/// <summary>
	/// Base for a unit of work that a plug-in runs. Its stored row is found by Name, which is the
	/// full type name.
	/// </summary>
	public abstract class PluginTask : MarshalByRefObject
	{
		public virtual string Name { get; }

		[Import(AllowRecomposition = true)]
		protected IClientDataRepository Repository { get; set; }

		[Import(AllowRecomposition = true)]
		protected IWin32Logging Logger { get; set; }

		public virtual bool CanExecuteIfBlockingMessagesExist { get; set; }
		public virtual bool IsUiTask { get; set; }
		public virtual PluginTaskConfiguration DefaultConfiguration { get; set; } = new PluginTaskConfiguration();

		protected PluginTask(IClientDataRepository repository, IWin32Logging logger)
		{
			Repository = repository;
			Logger = logger;
			Name = GetType().FullName;
		}

		/// <summary>
		/// By default a task always runs. Overrides return any other Outcome to skip the run, and
		/// that Outcome is handed back to the caller.
		/// </summary>
		public virtual async Task<Outcome> ShouldRun()
		{
			return Outcome.Success;
		}

		/// <summary>
		/// Abstract ExecuteTask method.  
		/// </summary>
		/// <param name="context">The PluginContext contains the ID and key of the message that cause this Ruleset to run, along with Data
		/// that was set at the time of ruleset configuration.  AdditionalProperties is a dictionary for any other data that is
		/// used in Neon Triggers.</param>
		/// <returns>The RulesetResult is used to indicate the Outcome of the Ruleset execution. It can also contain requests to display Messages</returns>
		protected abstract Task<RulesetResult> ExecuteTask(PluginContext context = null);

		public async Task<RulesetResult> Execute(PluginContext taskContext = null)
		{
			var result = new RulesetResult();

			Outcome outcome = await ShouldRun().ConfigureAwait(false);

			if (outcome == Outcome.Success)
			{
				// First throws if no stored task has this exact name, which is compared
				// case-sensitively, so the plug-in must be registered first. When several plug-ins
				// hold a task with the same name, only the first is updated.
				Torritix.D3.Core.Models.PluginTask entity = (await Repository.SelectAsync<Torritix.D3.Core.Models.PluginTask>().ConfigureAwait(false)).First(pt => pt.Name == Name);
				// The last run time is saved before ExecuteTask runs, so it is recorded even when
				// the task then fails.
				entity.LastRunTime = DateTime.UtcNow;

				await EntityUpdateHelper.UpdatePluginTaskEntityAsync(Repository, entity).ConfigureAwait(false);
				return await ExecuteTask(taskContext).ConfigureAwait(false);
			}

			result.Outcome = outcome;
			return await Task.FromResult(result).ConfigureAwait(false);
		}
	}
}

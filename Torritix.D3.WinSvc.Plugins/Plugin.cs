/*
 * Registers a plug-in and its tasks in the client data repository, and switches its stored record
 * between enabled and disabled. A derived plug-in supplies Tasks and display metadata; its
 * identity comes from its runtime type name and its version from the file version of its assembly.
 * Register first asks OnBeforeRegisterPlugin whether this exact name and version is already
 * stored. It then either inserts a new record or rewrites the record found by name, reusing ids of
 * matching tasks, configurations and fields and deleting tasks no longer supplied. Each public
 * operation runs overridable before and after hooks, which do nothing here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.Plugins
{
	/// <summary>
	/// Deriving from MarshalByRefObject lets instances be used through a proxy across application
	/// domain boundaries.
	/// </summary>
	public abstract class Plugin : MarshalByRefObject
	{
		/// <summary>
		/// Because recomposition is allowed, MEF may set or replace this property and Logger after
		/// construction, so the values passed to the constructor may not stay in place.
		/// </summary>
		[Import(AllowRecomposition = true)]
		public IClientDataRepository Repository { get; set; }

		[Import(AllowRecomposition = true)]
		public IWin32Logging Logger { get; set; }

		/// <summary>
		/// Every task row written on registration, and both supported template lists, come from
		/// this property; a null value is treated as no tasks throughout.
		/// </summary>
		public virtual IEnumerable<PluginTask> Tasks { get; set; }

		public virtual string Name { get; }
		public virtual string Version { get; }
		public virtual int MajorVersion { get; }
		public virtual int MinorVersion { get; }
		public virtual int BuildVersion { get; }

		public virtual string Icon { get; set; }
		public virtual string DisplayName { get; set; }
		public virtual string Description { get; set; }
		public virtual bool CanBeDisabled { get; set; }
		public virtual bool HasUi { get; set; }

		protected Plugin(IClientDataRepository repository, IWin32Logging logger)
		{
			Repository = repository;
			Logger = logger;
			// GetCallingAssembly returns the assembly of the code that invoked this constructor,
			// normally the derived plug-in's own assembly, so the version read is the plug-in's
			// rather than this library's.
			Assembly callingAssembly = Assembly.GetCallingAssembly();

			FileVersionInfo versionInfo;
			try
			{
				versionInfo = FileVersionInfo.GetVersionInfo(callingAssembly.Location);
			}
			catch (NotSupportedException)
			{
				// Assembly.Location throws NotSupportedException for a dynamic assembly, so the
				// version is then read from the assembly that holds this base class.
				callingAssembly = Assembly.GetExecutingAssembly();
				versionInfo = FileVersionInfo.GetVersionInfo(callingAssembly.Location);
			}

			// The full runtime type name is the plug-in's key: registration and the version check
			// match stored records to it, ignoring case.
			Name = GetType().FullName.Trim();
			Version = versionInfo.FileVersion.Trim();
			MajorVersion = versionInfo.FileMajorPart;
			MinorVersion = versionInfo.FileMinorPart;
			BuildVersion = versionInfo.FileBuildPart;
		}

		public async Task Disable(string name)
		{
			OnBeforeDisablePlugin();
			// The record is looked up by the name argument, not by this instance's Name, taking
			// the first case-insensitive match. The before hook has already run even if nothing is
			// found, but the after hook runs only once the update is saved.
			Torritix.D3.Core.Models.Plugin plugin = (await Repository.WhereAsync<Torritix.D3.Core.Models.Plugin>(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ConfigureAwait(false)).FirstOrDefault();
			if (plugin == null)
			{
				Logger?.Debug(new LogMessage { Message = $"Plugin {name} does not exist, can't disable", MethodBase = MethodBase.GetCurrentMethod() });
				return;
			}

			plugin.PluginState = PluginState.Disabled;

			await EntityUpdateHelper.UpdatePluginEntityAsync(Repository, plugin).ConfigureAwait(false);
			OnAfterDisablePlugin();
		}

		protected virtual void OnBeforeDisablePlugin()
		{

		}

		protected virtual void OnAfterDisablePlugin()
		{

		}

		/// <summary>
		/// Works like Disable, but sets the state to Enabled, with the same lookup, the same early
		/// return when no record exists, and the same hook order.
		/// </summary>
		public async Task Enable(string name)
		{
			OnBeforeEnablePlugin();
			Torritix.D3.Core.Models.Plugin plugin = (await Repository.WhereAsync<Torritix.D3.Core.Models.Plugin>(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ConfigureAwait(false)).FirstOrDefault();
			if (plugin == null)
			{
				Logger?.Debug(new LogMessage { Message = $"Plugin {name} does not exist, can't enable", MethodBase = MethodBase.GetCurrentMethod() });
				return;
			}

			plugin.PluginState = PluginState.Enabled;

			await EntityUpdateHelper.UpdatePluginEntityAsync(Repository, plugin).ConfigureAwait(false);
			OnAfterEnablePlugin();
		}

		protected virtual void OnBeforeEnablePlugin()
		{

		}

		protected virtual void OnAfterEnablePlugin()
		{

		}

		/// <summary>
		/// Returns false, writing nothing, when the before hook refuses; returns true after an
		/// insert or an update.
		/// </summary>
		public async Task<bool> Register()
		{
			if (!await OnBeforeRegisterPlugin().ConfigureAwait(false))
			{
				return false;
			}

			// The match is on name only, so an existing record of any version takes the update
			// path; SingleOrDefault throws if more than one stored plug-in shares the name,
			// ignoring case.
			Torritix.D3.Core.Models.Plugin pluginInDatabase = (await Repository.SelectAsync<Torritix.D3.Core.Models.Plugin>().ConfigureAwait(false)).SingleOrDefault(p => p.Name.Equals(Name, StringComparison.OrdinalIgnoreCase));

			// Compute the supported messagetemplates based on the plugintask
			var supportedMessageTemplates = GetSupportedMessageTemplates();

			// Compute the supported UI template based on the plugintask
			var supportedUITemplates = GetSupportedUiTemplate();

			if (pluginInDatabase != null)
			{
				await RegisterNewPluginVersion(pluginInDatabase).ConfigureAwait(false);
			}
			else
			{
				await RegisterNewPlugin().ConfigureAwait(false);
			}


			OnAfterRegisterPlugin();

			return true;
		}

		/// <summary>
		/// Refuses registration when a stored record has both this Name and this Version, ignoring
		/// case, so starting an unchanged plug-in again writes nothing; an override can add further
		/// conditions.
		/// </summary>
		protected virtual async Task<bool> OnBeforeRegisterPlugin()
		{
			if ((await Repository.SelectAsync<Torritix.D3.Core.Models.Plugin>().ConfigureAwait(false))
				.SingleOrDefault(p => p.Name.Equals(Name, StringComparison.OrdinalIgnoreCase) && p.Version.Equals(Version, StringComparison.OrdinalIgnoreCase)) != null)
			{
				return false;
			}

			return true;
		}

		protected virtual void OnAfterRegisterPlugin()
		{

		}

		/// <summary>
		/// Runs the two stop hooks in order; the returned task does no asynchronous work of its
		/// own.
		/// </summary>
		public async Task Stop()
		{
			OnBeforeStopPlugin();
			OnAfterStopPlugin();
		}

		protected virtual void OnBeforeStopPlugin()
		{

		}

		protected virtual void OnAfterStopPlugin()
		{

		}

		/// <summary>
		/// Builds a comma-separated list of the distinct message template numbers from the tasks'
		/// default configurations, in the order first seen. For example, templates 3, 5 and 3 give
		/// "3,5", and a null or empty Tasks gives an empty string.
		/// </summary>
		private string GetSupportedMessageTemplates()
		{
			string supportedMessageTemplates = string.Empty;

			var messageTemplateList = new List<int>();

			Tasks?.ToList().ForEach(t =>
				{
					if (t.DefaultConfiguration?.MessageTemplate != null)
						messageTemplateList.Add((int)t.DefaultConfiguration.MessageTemplate);
				}
			);

			supportedMessageTemplates += string.Join(",", messageTemplateList.Distinct().ToList());

			return supportedMessageTemplates;
		}

		/// <summary>
		/// Follows the same steps as GetSupportedMessageTemplates, but for UI templates.
		/// </summary>
		private string GetSupportedUiTemplate()
		{
			var uiTemplateList = new List<int>();
			
			Tasks?.ToList().ForEach(t =>
				{
					if (t.DefaultConfiguration?.UiTemplate != null)
						uiTemplateList.Add((int)t.DefaultConfiguration.UiTemplate);
				}
			);
			
			return string.Join(",", uiTemplateList.Distinct().ToList());
		}

		/// <summary>
		/// Inserts a new plug-in record whose task rows are built from Tasks, with every date set
		/// to the current UTC time.
		/// </summary>
		private async Task RegisterNewPlugin()
		{
			var tasks = new List<Torritix.D3.Core.Models.PluginTask>();

			var supportedMessageTemplates = GetSupportedMessageTemplates();
			var supportedUITemplates = GetSupportedUiTemplate();

			Tasks?.ToList().ForEach(t =>
			{
				var task = new Torritix.D3.Core.Models.PluginTask
				{
					Name = t.Name,
					IsUiTask = t.IsUiTask,
					Configuration = t.DefaultConfiguration,
					CreateDate = DateTime.UtcNow
				};

				// Configuration is the same object as the task's DefaultConfiguration, so setting
				// its CreateDate also changes that object on the task.
				if (task.Configuration != null)
					task.Configuration.CreateDate = DateTime.UtcNow;

				tasks.Add(task);
			});

			var plugin = new Torritix.D3.Core.Models.Plugin
			{
				Name = Name,
				Version = Version,
				MajorVersion = MajorVersion,
				MinorVersion = MinorVersion,
				BuildVersion = BuildVersion,
				Tasks = tasks,
				CreateDate = DateTime.UtcNow,
				UpdateDate = DateTime.UtcNow,
				CanBeDisabled = CanBeDisabled,
				InstallDate = DateTime.UtcNow,
				SupportedTemplates = supportedMessageTemplates,
				DisplayName = DisplayName,
				Description = Description,
				Icon = Icon,
				UiTemplate = supportedUITemplates
			};

			await Repository.InsertAsync(plugin).ConfigureAwait(false);
		}

		/// <summary>
		/// Rewrites the stored record so it matches the current Tasks. Where names match, it reuses
		/// database ids, so the update changes existing rows rather than adding duplicates.
		/// </summary>
		private async Task RegisterNewPluginVersion(Torritix.D3.Core.Models.Plugin existingPlugin)
		{
			var supportedMessageTemplates = GetSupportedMessageTemplates();
			var supportedUITemplates = GetSupportedUiTemplate();

			var tasks = new List<Torritix.D3.Core.Models.PluginTask>();

			// A null Tasks registers no task, as for a new plug-in.
			foreach (PluginTask t in Tasks ?? Enumerable.Empty<PluginTask>())
			{
				// A stored task matches when it belongs to this plug-in and its name is equal,
				// ignoring case; more than one such task makes SingleOrDefault throw.
				IEnumerable<Torritix.D3.Core.Models.PluginTask> existingTasksIe = await Repository.WhereAsync<Torritix.D3.Core.Models.PluginTask>(pt => pt.PluginTaskRefId == existingPlugin.Id && pt.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase)).ConfigureAwait(false);
				Torritix.D3.Core.Models.PluginTask existingTask = existingTasksIe.SingleOrDefault();
				var task = new Torritix.D3.Core.Models.PluginTask
				{
					Name = t.Name,
					IsUiTask = t.IsUiTask,
					Configuration = t.DefaultConfiguration,
					CreateDate = DateTime.UtcNow,
					PluginTaskRefId = existingPlugin.Id
				};

				if (existingTask != null)
				{
					// Copying the stored ids keeps the task tied to its existing row and
					// configuration, and carrying LastRunTime over keeps the run history across
					// the new version.
					task.Id = existingTask.Id;
					task.ConfigurationId = existingTask.ConfigurationId;
					task.LastRunTime = existingTask.LastRunTime;
					task.PluginTaskRefId = existingTask.PluginTaskRefId;

					IEnumerable<PluginTaskConfiguration> existingConfigurationsIe = await Repository.WhereAsync<PluginTaskConfiguration>(ptc => ptc.Id == existingTask.ConfigurationId).ConfigureAwait(false);
					PluginTaskConfiguration existingConfiguration = existingConfigurationsIe.SingleOrDefault();
					// A task that now has no default configuration keeps its stored one.
					if (existingConfiguration != null && task.Configuration != null)
					{
						// task.Configuration is the same object as t.DefaultConfiguration, so
						// t.DefaultConfiguration cannot be null on the next line.
						task.Configuration.Id = existingConfiguration.Id;
						
						if (t.DefaultConfiguration.PluginTaskConfigurationMetadata != null)
						{
							List<Core.Models.NeonField> existingNeonFields = (await Repository.WhereAsync<Core.Models.NeonField>(nf => nf.PluginTaskConfigurationId == existingConfiguration.Id).ConfigureAwait(false)).ToList();
							foreach (Core.Models.NeonField configMetadata in t.DefaultConfiguration.PluginTaskConfigurationMetadata)
							{
								// Fields are matched to stored ones by exact, case-sensitive name;
								// a metadata field with no stored counterpart keeps the Id it
								// already has.
								Core.Models.NeonField existingNeonField = existingNeonFields.Where(nf => nf.Name == configMetadata.Name).FirstOrDefault();
								if (existingNeonField != null)
								{
									configMetadata.Id = existingNeonField.Id;
								}
							}
						}
					}
				}

				tasks.Add(task);
			}

			// Each stored task of this plug-in whose name, ignoring case, is missing from the new
			// list is removed, together with its configuration and that configuration's fields.
			IEnumerable<Torritix.D3.Core.Models.PluginTask> tasksInDatabaseIe = await Repository.WhereAsync<Torritix.D3.Core.Models.PluginTask>(pt => pt.PluginTaskRefId == existingPlugin.Id).ConfigureAwait(false);
			foreach (Torritix.D3.Core.Models.PluginTask item in tasksInDatabaseIe)
			{
				Torritix.D3.Core.Models.PluginTask matchingNewTask = tasks.Where(t => t.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
				if (matchingNewTask == null)
				{
					IEnumerable<PluginTaskConfiguration> configurationsToDeleteIe = await Repository.WhereAsync<PluginTaskConfiguration>(ptc => ptc.Id == item.ConfigurationId).ConfigureAwait(false);
					PluginTaskConfiguration configToDelete = configurationsToDeleteIe.SingleOrDefault();
					if (configToDelete != null)
					{
						// Fields are deleted before their configuration, and the configuration
						// before the task row, so dependents always go first.
						foreach (var nfToDelete in await Repository.WhereAsync<Torritix.D3.Core.Models.NeonField>(nf => nf.PluginTaskConfigurationId == configToDelete.Id).ConfigureAwait(false))
						{
							Repository.Delete(nfToDelete);
						}

						Repository.Delete(configToDelete);
					}

					Repository.Delete(item);
				}
			}

			existingPlugin.Version = Version;
			existingPlugin.MajorVersion = MajorVersion;
			existingPlugin.MinorVersion = MinorVersion;
			existingPlugin.BuildVersion = BuildVersion;
			existingPlugin.Tasks = tasks;
			existingPlugin.UpdateDate = DateTime.UtcNow;
			existingPlugin.CanBeDisabled = CanBeDisabled;
			// Clears IsDeleted, so a plug-in that had been marked deleted becomes active again
			// when it registers.
			existingPlugin.IsDeleted = false;
			existingPlugin.SupportedTemplates = supportedMessageTemplates;
			existingPlugin.DisplayName = DisplayName;
			existingPlugin.Description = Description;
			existingPlugin.Icon = Icon;
			existingPlugin.UiTemplate = supportedUITemplates;

			// Saves the rewritten record, including the rebuilt Tasks list, in one update call.
			await EntityUpdateHelper.UpdatePluginEntityAsync(Repository, existingPlugin).ConfigureAwait(false);
		}
	}
}

/*
 * Loads guidance records from the client data repository by message id. It serves two results: a
 * GuidanceMessage for display, built from the application row and the guidance's step groups, and
 * a local target executable path. The path comes from the guidance link by stripping the file:
 * prefix and expanding a Program Files placeholder. Both methods include the step groups and their
 * steps and use only the first guidance row that matches. The display method swallows every
 * exception and returns whatever it had filled, while the path method logs each failure under its
 * own error code and returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using Torritix.D3.Core;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Hsa;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;

namespace Torritix.D3.WinSvc.Controller.CustomDbReaders
{
    /// <summary>
    /// Exported under both the interface and the concrete type, so a MEF import of either contract
    /// resolves to this class.
    /// </summary>
    [Export(typeof (IGuidanceReader))]
    [Export(typeof (GuidanceReader))]
    public class GuidanceReader :
        IGuidanceReader
    {
        private readonly IClientDataRepository _clientDataRepository;
        /// <summary>
        /// Stored in LinkUrl in place of any file: link, so the returned message carries this
        /// marker rather than the local path.
        /// </summary>
        private const string OpenLocallyTag = "OpenLocally";

        [ImportingConstructor]
        public GuidanceReader(IClientDataRepository clientDataRepository)
        {
            _clientDataRepository = clientDataRepository;
        }

        /// <summary>
        /// This method will get the guidance content for the given messageid
        /// </summary>
        /// <param name="messageId">guidance messageid</param>
        /// <returns>Guidance message</returns>
        public GuidanceMessage GetGuidanceForMessageId(Guid messageId)
        {
            // MessageId is set before the try block, so even a failed lookup returns an object
            // that identifies the requested message.
            var messageObject = new GuidanceMessage()
                                                {
                                                    MessageId =
                                                        messageId
                                                };
            try
            {
                // When no application row matches, app is null and the next line throws, so the
                // empty catch below returns a message holding only MessageId.
                var app = _clientDataRepository.Select<Core.Models.ClientApplication>()
                                  .Where(x => x.MessageId == messageId).FirstOrDefault();
                messageObject.AppTitle = app.Name;
                messageObject.AppIcon = app.IconPath;
                // The installer name is only a default link; it is replaced below whenever a
                // guidance row exists for the id.
                messageObject.LinkUrl = app.InstallerName;

                // The step groups and their steps are included so that both loops below can walk
                // them from the loaded guidance entity.
                var guidances =
                    _clientDataRepository.SelectIncludes<Core.Models.ClientApplicationGuidance>(
                        x=>x.ClientApplicationGuidanceStepGroups,
                        x => x.ClientApplicationGuidanceStepGroups.Select(p => p.ClientApplicationGuidanceSteps))
                                       .Where(x => x.MessageId == messageId);
                if (guidances.Any())
                {
                    // Any further guidance rows with the same message id are ignored.
                    var guidance = guidances.FirstOrDefault();
                    if (guidance != null)
                    {
                        messageObject.PageTitle = guidance.PageTitle;
                        messageObject.StepsListTitle = guidance.HelpStepsListTitle;

                        // This inner try keeps a bad link from losing the step groups. A null
                        // LinkUrl makes StartsWith throw, which blanks the link, and the groups
                        // are still built.
                        try
                        {
                            // For example, "file:{ProgramFiles}\app.exe" becomes OpenLocally. A
                            // relative value such as "help/page" fails the absolute Uri parse and
                            // becomes an empty string.
                            if (guidance.LinkUrl.StartsWith("file:"))
                            {
                                messageObject.LinkUrl = OpenLocallyTag;
                            }
                            else
                            {
                                Uri result;
                                messageObject.LinkUrl = Uri.TryCreate(guidance.LinkUrl, UriKind.Absolute, out result) ? result.ToString() : string.Empty;
                            }
                        }
                        catch
                        {
                            messageObject.LinkUrl = string.Empty;
                        }

                        // Groups and steps keep the order in which the repository's collections
                        // enumerate them.
                        messageObject.StepGroups = new List<GuidanceStepGroup>();
                        foreach (var stepGroup in guidance.ClientApplicationGuidanceStepGroups)
                        {
                            var stepGroupObject = new GuidanceStepGroup
                                                      {
                                                          Description = stepGroup.Description,
                                                          Steps = new List<GuidanceStep>()
                                                      };
                            messageObject.StepGroups.Add(stepGroupObject);
                            foreach (var step in stepGroup.ClientApplicationGuidanceSteps)
                            {
                                stepGroupObject.Steps.Add(new GuidanceStep
                                {
                                    Text = step.Text
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return messageObject;
        }

        /// <summary>
        /// This method will get the target application for the given guidanceid
        /// </summary>
        /// <returns>
        /// returns the target application path
        /// </returns>
        public string GetGuidanceTargetApplicationForMessageId(Guid messageId, IWin32Logging logger)
        {
            logger.Debug(new LogMessage { Message = string.Format("Getting target application for {0}.", messageId) ,  MethodBase = MethodBase.GetCurrentMethod()});
            var retVal = string.Empty;

            try
            {
                _clientDataRepository.Select<Core.Models.ClientApplication>()
                                  .Where(x => x.MessageId == messageId).FirstOrDefault();

                var guidances =
                    _clientDataRepository.SelectIncludes<Core.Models.ClientApplicationGuidance>(
                        x=>x.ClientApplicationGuidanceStepGroups,
                        x => x.ClientApplicationGuidanceStepGroups.Select(p => p.ClientApplicationGuidanceSteps))
                                       .Where(x => x.MessageId == messageId);
                if (guidances.Any())
                {
                    var guidance = guidances.FirstOrDefault();
                    if (guidance != null)
                    {
                        // Backslashes are normalised to the platform separator before any prefix
                        // check, so stored Windows-style paths work unchanged.
                        var templatedLinkUrl = guidance.LinkUrl.Replace('\\', Path.DirectorySeparatorChar);
                        if (templatedLinkUrl.StartsWith("file:"))
                        {
                            // The 5 is the length of "file:". For example,
                            // "file:{ProgramFilesX86}\Tools\run.exe" leaves
                            // "{ProgramFilesX86}\Tools\run.exe" here.
                            var fullPath = templatedLinkUrl.Substring(5);

                            // The placeholder must open the path. A path that carries it anywhere
                            // else, or has no placeholder, falls to the error branch and yields no
                            // target.
                            if (fullPath.StartsWith("{ProgramFilesX86}"))
                            {
                                // Replace expands every occurrence of the placeholder, not only
                                // the leading one. The example above becomes the 32-bit Program
                                // Files folder followed by \Tools\run.exe.
                                fullPath = fullPath.Replace("{ProgramFilesX86}",
                                    Environment.GetFolderPath(
                                        Environment.SpecialFolder.ProgramFilesX86));
                            }
                            else if (fullPath.StartsWith("{ProgramFiles}"))
                            {
                                fullPath = fullPath.Replace("{ProgramFiles}",
                                    Environment.GetFolderPath(
                                        Environment.SpecialFolder.ProgramFiles));
                            }
                            else
                            {
                                logger.Error(new LogMessage
                                               {
                                                   CmpName = LocalSettings.SAPluginError,
                                                   ErrCode = "GDNPGN-118",
                                                   Message =
                                                       string.Format("Error with path format. Missing 'ProgramFiles or ProgramFilesX86' in {0} for {1}.", fullPath,messageId),
                                                   ErrId = Guid.NewGuid().ToString(),
                                                   MethodBase = MethodBase.GetCurrentMethod()
                                               });
                                // Clearing the path skips the FileInfo check below, so the method
                                // returns an empty string after logging error 118.
                                fullPath = string.Empty;
                            }

                            if (!string.IsNullOrEmpty(fullPath))
                            {
                                FileInfo fileInfo = null;
                                // The FileInfo constructor only checks the path's form and does
                                // not require the file to exist. Malformed characters, excessive
                                // length or a misplaced colon leave fileInfo null, while a
                                // well-formed path to a missing file is still returned.
                                try { fileInfo = new FileInfo(fullPath); }
                                catch (ArgumentException) { }
                                catch (PathTooLongException) { }
                                catch (NotSupportedException) { }
                                if (fileInfo == null)
                                {
                                    logger.Error(new LogMessage
                                                    {
                                                        CmpName = LocalSettings.SAPluginError,
                                                        ErrCode = "GDNPGN-117",
                                                        Message =
                                                            "Target application path " + fullPath + " is invalid.",
                                                        ErrId = Guid.NewGuid().ToString(),
                                                        MethodBase = MethodBase.GetCurrentMethod()
                                                    });
                                }

                                else
                                {
                                    // This is the only branch that sets a non-empty result.
                                    retVal = fullPath;
                                    logger.Debug(new LogMessage { Message = string.Format("Got target application for {0} as {1}.", messageId, fullPath) ,  MethodBase = MethodBase.GetCurrentMethod()});
                                }
                            }
                        }
                        else
                        {
                            // A guidance link without the file: prefix, such as a web address,
                            // cannot name a local application, so it is logged as 116.
                            logger.Error(new LogMessage
                                           {
                                               CmpName = LocalSettings.SAPluginError,
                                               ErrCode = "GDNPGN-116",
                                               Message = string.Format("Error with path format. Missing 'file:' for {0}.",messageId),
                                               ErrId = Guid.NewGuid().ToString(),
                                               MethodBase = MethodBase.GetCurrentMethod()
                                           });
                        }
                    }
                }
                else
                {
                    // Error 115 means no guidance row exists for the id, whatever the application
                    // table holds.
                    logger.Error(new LogMessage
                                   {
                                       CmpName = LocalSettings.SAPluginError,
                                       ErrCode = "GDNPGN-115",
                                       Message = string.Format("Error getting guidance record for {0}.",messageId),
                                       ErrId = Guid.NewGuid().ToString(),
                                       MethodBase = MethodBase.GetCurrentMethod()
                                   });
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception, such as a null LinkUrl reaching Replace, is logged
                // with its inner exception messages and leaves the result empty.
                logger.Error(new LogMessage
                {
                    CmpName = LocalSettings.SAPluginError,
                    ErrCode = "GDNPGN-114",
                    Message = string.Format("Error getting target application for {0}.", messageId),
                    ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                    ErrId = Guid.NewGuid().ToString(),
                    MethodBase = MethodBase.GetCurrentMethod()
                });
            }

            // Callers receive an empty string for every failure path, so they should treat empty
            // as "no target application" rather than as a valid path.
            return retVal;
        }
    }
}

/*
 * Reconciles one poll with the local store, one entitlement at a time. It looks up the
 * entitlement's ClientApplication by its ID text, creates or advances that row, then queues a
 * download when one is due. For a new entitlement, AddNewRecords fetches the icon before writing
 * the Message, so the manifest item can name the file. It fills the download fields through
 * SetDownload before the application row is inserted. Both download lists are matched by PackageID
 * and may be null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.CDA.Entitlement.Contracts.Models;
using Torritix.D3.Core;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.D3.WinSvc.Controller;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.DTOExtensions;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin
{
    /// <summary>
    /// Stores the entitlements of a poll. Each entitlement is one ClientApplication whose
    /// LocalLocation holds the entitlement ID as text (the key the status task and the next poll
    /// read back); a new one also gets its Message (ClientApplicationDelivery, Title, icon) and,
    /// unless installed, a Notification, all under one new MessageId. A pending download of the
    /// entitlement's package fills the application's download and install fields and is queued as a
    /// Download request for the download plug-in, once per application; an installed one marks the
    /// application Installed instead. A failure is logged and the next entitlement follows.
    /// </summary>
    public static class RepositoryUpdate
    {
        public static void UpdateRepository(List<DigitalDownload> pendingDownloads, List<DigitalDownload> installedDownloads,
            List<EntitlementDTO> entitlements, IClientDataRepository repository, IWin32Logging logger, IPlatinumEventSender platinumEventSender)
        {
            foreach (var entitlement in entitlements)
            {
                try
                {
                    // The ID is formatted the same way as LocalLocation in AddNewRecords, so
                    // entitlement 1234 is stored and looked up as "1234" on every poll.
                    var entitlementId = entitlement.ID.ToString(CultureInfo.InvariantCulture);
                    // Only the first pending download with the same PackageID is used, and a null
                    // list gives no download.
                    var download = pendingDownloads?.FirstOrDefault(dd => dd.PackageID == entitlement.PackageID);
                    // A package that is both installed and pending counts as installed, and no
                    // download is queued for it below.
                    var installed = installedDownloads != null && installedDownloads.Any(dd => dd.PackageID == entitlement.PackageID);

                    // Rows written by the guidance plug-in have an empty LocalLocation, so they
                    // never match an entitlement. The table is read again for each entitlement.
                    var clientApp = repository.Select<ClientApplication>().FirstOrDefault(ca => ca.LocalLocation == entitlementId);
                    // The branches exclude each other. For example, an Available application that
                    // now shows as installed becomes Installed even if a pending download also
                    // matches. Download fields that are already set are not replaced by a newer
                    // pending download.
                    if (clientApp == null)
                    {
                        clientApp = AddNewRecords(entitlement, download, installed, repository);

                        logger.Info(new LogMessage
                        {
                            Message = "UpdateRepository - Entitlement received - ID: " + entitlementId + ", Name: " + entitlement.Name,
                            MethodBase = MethodInfo.GetCurrentMethod()
                        });
                    }
                    else if (installed && clientApp.ApplicationStatus != ClientApplicationStatus.Installed)
                    {
                        clientApp.ApplicationStatus = ClientApplicationStatus.Installed;
                        clientApp.InstallDate = DateTime.Now;
                        clientApp.UpdateDate = DateTime.Now;
                        repository.Update(clientApp);
                    }
                    else if (download != null && string.IsNullOrEmpty(clientApp.DownloadFileUrl))
                    {
                        // Only an application whose URL is still empty is filled here, such as one
                        // created while no download was pending.
                        SetDownload(clientApp, download);
                        clientApp.UpdateDate = DateTime.Now;
                        repository.Update(clientApp);
                    }

                    // This runs for new and existing rows alike. An empty DownloadFileUrl means no
                    // download was ever set.
                    if (download != null && !installed && !string.IsNullOrEmpty(clientApp.DownloadFileUrl))
                    {
                        // The Download row is keyed by the application's MessageId text. This
                        // check keeps it to one row per application across repeated polls.
                        var messageId = clientApp.MessageId.ToString();
                        if (!repository.Select<Download>().Any(d => d.MessageId == messageId))
                        {
                            repository.Insert(new Download
                            {
                                MessageId = messageId,
                                LocalLocation = Path.Combine(Constants.File.DownloadsPath, messageId, clientApp.DownloadFileName),
                                FileName = clientApp.DownloadFileName,
                                Url = clientApp.DownloadFileUrl,
                                Status = DownloadStatus.DownloadRequest,
                                Hash = clientApp.Hash,
                                HashType = HashType.SHA256,
                                DoCheckHash = !string.IsNullOrEmpty(clientApp.Hash),
                                DoCheckTorritixSignature = true,
                                DFUpdated = false,
                                CreateDate = DateTime.UtcNow
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The loop goes on with the next entitlement, and rows already inserted for
                    // this one stay.
                    logger.Error(new LogMessage
                    {
                        CmpName = Constants.LocalSettings.DBError,
                        ErrCode = "DBError-381",
                        ErrId = Guid.NewGuid().ToString(),
                        ExceptionList = ex.GetInnerExceptionMessages().ToList(),
                        Message = "Error storing entitlement " + entitlement.ID,
                        MethodBase = MethodInfo.GetCurrentMethod()
                    });
                }
            }
        }

        /// <summary>
        /// Inserts the Message, then the ClientApplication, then a Notification unless the
        /// entitlement is installed, all under one MessageId. The caller checks the returned
        /// application for a download to queue.
        /// </summary>
        private static ClientApplication AddNewRecords(EntitlementDTO entitlement, DigitalDownload download, bool installed, IClientDataRepository repository)
        {
            var messageId = Guid.NewGuid();
            // A null path means no icon manifest item, and the default icon for the application
            // and the notification.
            var iconPath = DownloadIcon(download?.IconURL);

            var manifestItems = new List<ManifestItem>();
            if (iconPath != null)
            {
                manifestItems.Add(new ManifestItem
                {
                    Name = MessagePropertyConstants.ClientApplicationDeliveryManifestItemIcon,
                    Value = Path.GetFileName(iconPath),
                    CreateDate = DateTime.UtcNow,
                    IsDownloaded = true,
                    IsManual = false,
                    LocalLocation = Constants.File.DownloadsPath
                });
            }

            repository.Insert(new Message
            {
                EnvelopeId = Guid.NewGuid(),
                MessageId = messageId,
                MessageStatus = ServerMessageStatus.Pending,
                MessageName = entitlement.Name,
                MessageStartDate = DateTime.UtcNow,
                MessagePriority = 10,
                MessageTemplate = MessageTemplate.ClientApplicationDelivery,
                ManifestItems = manifestItems,
                Properties = new List<NeonField> { new NeonField(MessagePropertyConstants.ClientApplicationDeliveryPropertyTitle, entitlement.Name, "String") },
                CreateDate = DateTime.UtcNow,
                EnvelopeStartDate = DateTime.UtcNow
            });

            // The download fields start as empty strings, which the caller treats as no download
            // set yet.
            var clientApp = new ClientApplication
            {
                Name = entitlement.Name,
                MessageId = messageId,
                LocalLocation = entitlement.ID.ToString(CultureInfo.InvariantCulture),
                LicenseKey = entitlement.Key,
                IconPath = iconPath ?? Constants.File.DefaultCirrusIcon,
                InstallVersion = string.Empty,
                PendingVersion = string.Empty,
                ApplicationStatus = installed ? ClientApplicationStatus.Installed : ClientApplicationStatus.Available,
                InstallDate = installed ? DateTime.Now : (DateTime?)null,
                CreateDate = DateTime.Now,
                IsDeleted = false,
                DownloadFileName = string.Empty,
                DownloadFileUrl = string.Empty,
                Hash = string.Empty,
                InstallerName = string.Empty,
                SilentCommandArgs = string.Empty,
                InteractiveCommandArgs = string.Empty,
                CustomScript = string.Empty,
                RegistryKey = string.Empty
            };
            if (download != null)
            {
                SetDownload(clientApp, download);
            }
            repository.Insert(clientApp);

            if (!installed)
            {
                repository.Insert(new Notification
                {
                    MessageId = messageId,
                    NextDisplayTime = DateTime.Now,
                    Title = "Get Your Software!",
                    Text = "Click here to get these programs:",
                    AppTitle = entitlement.Name,
                    Icon = clientApp.IconPath,
                    CreateDate = DateTime.Now,
                    IsDeleted = false
                });
            }

            return clientApp;
        }

        /// <summary>
        /// The first download location, its file name, the hash and the install instructions.
        /// </summary>
        private static void SetDownload(ClientApplication clientApp, DigitalDownload download)
        {
            // First throws when no location is non-empty. The caller's catch logs it, and when
            // called from AddNewRecords the Message row has already been inserted.
            var url = download.DownloadLocations.First(l => !string.IsNullOrEmpty(l));

            clientApp.DownloadFileUrl = url;
            clientApp.DownloadFileName = Path.GetFileName(new Uri(url).LocalPath);
            clientApp.Hash = download.Hash;
            clientApp.InstallerName = download.GetInstructionValue(InstructType.InstallPackageCommand);
            clientApp.SilentCommandArgs = download.GetInstructionValue(InstructType.SilentParameters);
            clientApp.IsSilentInstall = !string.IsNullOrEmpty(clientApp.SilentCommandArgs);
            clientApp.RegistryKey = download.GetInstructionValue(InstructType.RegistryKeyPath);
        }

        /// <summary>
        /// The icon saved in the downloads folder under the last segment of its address, or null
        /// when there is none or it cannot be fetched (the default icon is shown then).
        /// </summary>
        private static string DownloadIcon(string iconUrl)
        {
            if (string.IsNullOrEmpty(iconUrl))
            {
                return null;
            }

            try
            {
                Constants.File.DownloadsPath.SafeCreateDirectory();
                // Icons with the same file name share one file, and the later download overwrites
                // the earlier one.
                var path = Path.Combine(Constants.File.DownloadsPath, Path.GetFileName(new Uri(iconUrl).LocalPath));
                using (var client = new WebClient())
                {
                    client.DownloadFile(iconUrl, path);
                }
                return path;
            }
            catch (Exception)
            {
                // Any failure, including a malformed address, gives null.
                return null;
            }
        }
    }
}

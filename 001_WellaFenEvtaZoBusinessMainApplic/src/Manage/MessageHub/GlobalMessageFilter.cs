/*
 * Handles the mobile-user occupy and release notifications by updating the shared state in
 * GlobalCache and the local user database. On an occupy message, unless the same user is already
 * connected, it exchanges the incoming token, saves the previous session, and stores a new current
 * user and session. It then points the web API URLs at the user's sync server and loads tags; for
 * products other than EvtaZo_Business it also makes sure two server folders exist. On release,
 * PreMessageArrived stamps and saves the session's logout time, and AfterMessageArrived then
 * clears the cached user and session, so the two must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WellaFen.EvtaZo.Business.MainApplication.Common;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;
using WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol;
using WellaFen.Tianshu.WebService;
using WellaFen.Tianshu.WebService.CorpAPIs;
using WellaFen.Tianshu.WebService.SyncAPIs;
using WellaFen.Tianshu.WebService.UserAPIs;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub
{
    /// <summary>
    /// Keeps no state of its own; everything it reads or writes lives in GlobalCache or the user
    /// database.
    /// </summary>
    internal static class GlobalMessageFilter
    {
        public static void PreMessageArrived(NotificationMessage message)
        {
            // Only these two notification types are handled here; any other type passes through
            // with no effect.
            switch (message.NotificationType)
            {
                case NotificationTypes.MobileUserOccupy:

                    // If the same user is already connected, it sends event type 3 and returns
                    // before the token exchange, so the existing user and session stay as they
                    // are. MobileUser.Id is a string, so the numeric id is compared in its
                    // invariant-culture text form.
                    var muo = (MobileUserOccupyMessage)message.Data;
                    //if the account is in using.
                    if (GlobalCache.IsMobileConnected && GlobalCache.CurrentMobileUser != null)
                        if (GlobalCache.CurrentMobileUser.Id == muo.MobileUserId.ToString(CultureInfo.InvariantCulture))
                        {
                            MessageHubSuite.CurrentSuite.SendSocketAsync(new SocketMessagePackage(new SimpleEventNotify
                            { EventType = 3 }));
                            return;
                        }

                    // The same message data is cast again, and the rest of the case works from
                    // this variable.
                    var umi = (MobileUserOccupyMessage)message.Data;
                    // newToken starts as the incoming token and is replaced by the one ApiAddToken
                    // returns. If that call throws, the handler logs and returns, and the previous
                    // user and session remain current.
                    var newToken = umi.Token;
                    try
                    {
                        var apiAddToken = new ApiAddToken(umi.Token);
                        apiAddToken.Send();
                        newToken = apiAddToken.NewToken;
                    }
                    catch (Exception e)
                    {
                        Logger.WriteException("ApiAddToken", e.ToString(), e);
                        return;
                    }

                    //store the current session track data
                    if (GlobalCache.CurrentMobileUserSession != null)
                        new UserDbHelper().AddOrUpdate(GlobalCache.CurrentMobileUserSession);

                    // Name falls back to Account when MobileUserName is empty, and Email falls
                    // back to the id text when Account is empty. For example, an empty name with
                    // account "a@b" gives Name "a@b".
                    GlobalCache.CurrentMobileUser = new MobileUser
                    {
                        Id = umi.MobileUserId.ToString(CultureInfo.InvariantCulture),
                        Name = string.IsNullOrEmpty(umi.MobileUserName) ? umi.Account : umi.MobileUserName,
                        Email = string.IsNullOrEmpty(umi.Account) ? umi.MobileUserId.ToString(CultureInfo.InvariantCulture) : umi.Account,
                        Product = umi.Product,
                        Token = umi.Token
                    };
                    // Overwrites the incoming token with the exchanged one, so the stored row
                    // carries the new token, which ImageSender re-reads before each upload.
                    GlobalCache.CurrentMobileUser.Token = newToken;
                    new UserDbHelper().AddOrUpdate(GlobalCache.CurrentMobileUser);
                    // The product path is appended after one "/": "api" or "api/" becomes
                    // "api/batchupload_scanner_file" for EvtaZo_Business, else "api/upload_proscons_file".
                    GlobalCache.CurrentMobileUserSession = new MobileUserSession
                    {
                        Id = Guid.NewGuid().ToString(),
                        MobileUserId = GlobalCache.CurrentMobileUser.Id,
                        ImageCount = 0,
                        LogInTime = DateTime.Now,
                        SyncApi = (umi.SyncApi.EndsWith("/") ? umi.SyncApi : umi.SyncApi + "/")
                            + (GlobalCache.CurrentMobileUser.Product == "EvtaZo_Business" ? "batchupload_scanner_file" : "upload_proscons_file")
                    };
                    // The session gets a fresh Guid and an ImageCount of 0. Its SyncApi includes
                    // the product path, while the ApiBase URLs below are set from the raw
                    // umi.SyncApi.
                    new UserDbHelper().AddOrUpdate(GlobalCache.CurrentMobileUserSession);

                    Logger.WriteInfo("null", string.Format("Mobile User Occupy : Id :{0} Name:{1} Email:{2} Product:{3} SyncApi:{4}", GlobalCache.CurrentMobileUser.Id, GlobalCache.CurrentMobileUser.Name, GlobalCache.CurrentMobileUser.Email, GlobalCache.CurrentMobileUser.Product, umi.SyncApi));
                    // Any failure while setting URLs, loading tags or creating folders is only
                    // logged; the user and session already saved stay in place.
                    try
                    {
                        IEnumerable<WellaFen.Tianshu.Data.Folder> folderList = null;
                        if (GlobalCache.CurrentMobileUser.Product == "EvtaZo_Business")
                        {
                            ApiBase.SetUrl("CorpSyncApi", umi.SyncApi);

                            // This branch runs only when the message carries no TagApi; otherwise
                            // corptagapi is left as it was.
                            if (string.IsNullOrEmpty(umi.TagApi))
                            {
                                // The client string is "CCScanner@" followed by the assembly
                                // version. The first entry of the returned TagApi list becomes the
                                // corptagapi URL.
                                var apiCorpTokenCheck = new ApiTokenCheck(GlobalCache.CurrentMobileUser.Token, string.Format("{0}@{1}", "CCScanner", GlobalCache.AssemblyVersion), "2", null);
                                apiCorpTokenCheck.Send();

                                ApiBase.SetUrl("corptagapi", apiCorpTokenCheck.InvokeResult.ApiList.TagApi[0]);
                                Logger.WriteInfo("UpdateCorpTagApi", string.Format("Set corptagapi to {0}", apiCorpTokenCheck.InvokeResult.ApiList.TagApi[0]));
                            }

                            // The tags are appended with AddRange to the Tags list of the newly
                            // created MobileUser.
                            var apiCorpListTags = new WellaFen.Tianshu.WebService.CorpAPIs.ApiListTags(GlobalCache.CurrentMobileUser.Token);
                            apiCorpListTags.Send();
                            GlobalCache.CurrentMobileUser.Tags.AddRange(apiCorpListTags.Tags);
                        }
                        else
                        {
                            ApiBase.SetUrl("sapi", umi.SyncApi);
                            var apiListFolderse = new ApiListFolders(GlobalCache.CurrentMobileUser.Token);
                            apiListFolderse.Send();
                            folderList = apiListFolderse.FolderList.Folders;
                            // Each folder is created only when absent. ImageSender uploads under
                            // the name "EvtaZo_Image".
                            var hasEvtaZoThumbnailFolder = false;
                            var hasEvtaZoImageFolder = false;
                            // Each of the two scans stops at its first match.
                            foreach (var folder in folderList)
                            {
                                if (folder.Name == "EvtaZo")
                                {
                                    hasEvtaZoThumbnailFolder = true;
                                    break;
                                }
                            }
                            foreach (var folder in folderList)
                            {
                                if (folder.Name == "EvtaZo_Image")
                                {
                                    hasEvtaZoImageFolder = true;
                                    break;
                                }
                            }
                            if (!hasEvtaZoImageFolder)
                                new ApiCreateFolder(GlobalCache.CurrentMobileUser.Token, "EvtaZo_Image").Send();
                            if (!hasEvtaZoThumbnailFolder)
                            {
                                ApiBase.SetUrl("sapi", umi.SyncApi);
                                new ApiCreateFolder(GlobalCache.CurrentMobileUser.Token, "EvtaZo").Send();
                            }

                            var apiSyncListTags = new WellaFen.Tianshu.WebService.SyncAPIs.ApiListTags(GlobalCache.CurrentMobileUser.Token);
                            apiSyncListTags.Send();
                            GlobalCache.CurrentMobileUser.Tags.AddRange(apiSyncListTags.Tags);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteException("CreateImageServerFolderException", e.ToString(), e);
                    }
                    break;

                // If there is no session, the method returns. Otherwise the logout time is saved
                // here, and the session is cleared afterwards in AfterMessageArrived.
                case NotificationTypes.MobileUserReleaseOccupy:
                    if (GlobalCache.CurrentMobileUserSession == null) return;
                    GlobalCache.CurrentMobileUserSession.LogOutTime = DateTime.Now;
                    new UserDbHelper().AddOrUpdate(GlobalCache.CurrentMobileUserSession);
                    break;
            }
        }

        public static void AfterMessageArrived(NotificationMessage message)
        {
            if (message.NotificationType == NotificationTypes.MobileUserReleaseOccupy)
            {
                // Clears the current user and session, so IsMainSender becomes false for every
                // ImageSender until the next occupy message.
                GlobalCache.CurrentMobileUser = null;
                GlobalCache.CurrentMobileUserSession = null;

                // Event type 5 is sent only while the mobile socket is connected.
                if (GlobalCache.IsMobileConnected)
                {
                    MessageHubSuite.CurrentSuite.SendSocketAsync(new SocketMessagePackage(new SimpleEventNotify
                    {
                        EventType = 5
                    }));
                }
            }
        }
    }
}

// Stand-in for WellaFen.Tianshu (see ProxySettings.cs): the calls of the user, business, sync and
// app services. Each names its category (its address: ApiBase.SetUrl) and its call name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Globalization;
using WellaFen.Tianshu.Data;
using WellaFen.Tianshu.Data.Corp;

namespace WellaFen.Tianshu.WebService.UserAPIs
{
    public class ApiQueryUserIdByEmail : ApiCall
    {
        public ApiQueryUserIdByEmail(string email) : base("uapi", "query_uid_by_email", "email", email) { }

        /// <summary>"" when no account has the address.</summary>
        public string UserId { get { return Get<string>("UserId") ?? string.Empty; } }
    }

    public class ApiQueryUserIdByMobile : ApiCall
    {
        public ApiQueryUserIdByMobile(string mobile) : base("uapi", "query_uid_by_mobile", "mobile", mobile) { }

        /// <summary>"" when no account has the number.</summary>
        public string UserId { get { return Get<string>("UserId") ?? string.Empty; } }
    }

    /// <summary>Exchanges a token for a new one of the same account.</summary>
    public class ApiAddToken : ApiCall
    {
        public ApiAddToken(string token) : base("uapi", "add_token", "token", token) { }

        public string NewToken { get { return Get<string>("NewToken"); } }
    }
}

namespace WellaFen.Tianshu.WebService.CorpAPIs
{
    /// <summary>Signs a business account in.</summary>
    public class ApiLogin : ApiCall
    {
        public ApiLogin(string userName, string uid, LoginType type, string password, string platform, string deviceId, string client)
            : base("corpapi", "corp_login", "user_name", userName, "uid", uid, "login_type", type.ToString(), "password", password,
                   "platform", platform, "device_id", deviceId, "client", client) { }

        public Data.Corp.UserInfo UserInfo { get { return Get<Data.Corp.UserInfo>("UserInfo"); } }
    }

    public class ApiTokenCheck : ApiCall
    {
        public ApiTokenCheck(string token, string client, string apiVersion, string detail)
            : base("corpapi", "token_check", "token", token, "client", client, "api_version", apiVersion, "detail", detail) { }

        public TokenCheckResult InvokeResult { get { return Get<TokenCheckResult>("InvokeResult"); } }
    }

    public class ApiQueryPrivilegeTable : ApiCall
    {
        public ApiQueryPrivilegeTable(string token) : base("corpapi", "query_privilege_table", "token", token) { }

        public PrivilegeTable InvokeResult { get { return Get<PrivilegeTable>("InvokeResult"); } }
    }

    public class ApiQueryPruchaseProduct : ApiCall
    {
        public ApiQueryPruchaseProduct(string token) : base("corpapi", "query_purchase_product", "token", token) { }

        /// <summary>null when the account has bought nothing.</summary>
        public PurchaseProduct InvokeResult { get { return Get<PurchaseProduct>("InvokeResult"); } }
    }

    public class ApiListTags : ApiCall
    {
        public ApiListTags(string token) : base("corptagapi", "list_tags", "token", token) { }

        public IEnumerable<TagResult> Tags { get { return Get<List<TagResult>>("Tags") ?? new List<TagResult>(); } }
    }

    /// <summary>Uploads a scanned card: the front image followed by the back image.</summary>
    public class ApiBatchUploadScannerFile : ApiCall
    {
        public ApiBatchUploadScannerFile(string token, byte[] frontAndBack, int frontLength, string language, string scanMode, string tagId, string folderName)
            : base("CorpSyncApi", "batchupload_scanner_file", "token", token, "front_length", frontLength.ToString(CultureInfo.InvariantCulture),
                   "language", language, "scan_mode", scanMode, "tag_id", tagId, "folder", folderName)
        {
            Body = frontAndBack;
        }

        /// <summary>The full upload address, used instead of the category's.</summary>
        public string SpecificCorpSyncApi { get; set; }

        protected override string Target { get { return string.IsNullOrEmpty(SpecificCorpSyncApi) ? null : SpecificCorpSyncApi; } }

        /// <summary>The id of the card made from the upload.</summary>
        public string VcfId { get { return Get<string>("VcfId"); } }
    }
}

namespace WellaFen.Tianshu.WebService.SyncAPIs
{
    public static class XGuid
    {
        public static string GetOne() { return Guid.NewGuid().ToString("N"); }
    }

    public class ApiListTags : ApiCall
    {
        public ApiListTags(string token) : base("sapi", "list_tags", "token", token) { }

        public IEnumerable<TagResult> Tags { get { return Get<List<TagResult>>("Tags") ?? new List<TagResult>(); } }
    }

    public class ApiListFolders : ApiCall
    {
        public ApiListFolders(string token) : base("sapi", "list_folders", "token", token) { }

        public FolderList FolderList { get { return Get<FolderList>("FolderList"); } }
    }

    public class ApiCreateFolder : ApiCall
    {
        public ApiCreateFolder(string token, string folderName) : base("sapi", "create_folder", "token", token, "folder_name", folderName) { }
    }

    /// <summary>Downloads one of the account's files; the answer is the file itself.</summary>
    public class ApiDownloadChunkedFile : ApiCall
    {
        public ApiDownloadChunkedFile(string token, string folder, string file) : base("sapi", "download_chunked_file", "token", token, "folder", folder, "file", file) { }

        public new byte[] Data { get; private set; }
        public int DownloadSize { get; private set; }

        protected override void HandleOkResponse(HttpWebResponse response)
        {
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                Data = memory.ToArray();
                DownloadSize = Data.Length;
            }
        }
    }

    /// <summary>Sends a feedback report with an attachment (e.g. a zipped log).</summary>
    public class ApiUploadFeedback : ApiCall
    {
        public ApiUploadFeedback(string id, byte[] attachment, string version, string title, string content)
            : base("sapi", "upload_feedback", "id", id, "version", version, "title", title, "content", content)
        {
            Body = attachment;
        }
    }

    /// <summary>Uploads a zlib-compressed log under a feedback id.</summary>
    public class ApiUploadLog : ApiCall
    {
        public ApiUploadLog(string id, byte[] zlibLog) : base("sapi", "upload_log", "id", id)
        {
            Body = zlibLog;
        }
    }
}

namespace WellaFen.Tianshu.WebService.AppAPIs
{
    public class ScannerStatisticArgs
    {
        public string ScannerId { get; set; }
        public string UserId { get; set; }
        public string VcfId { get; set; }
        public string Version { get; set; }
        public string Language { get; set; }
        public string IsSerial { get; set; }
    }

    public class ApiScannerStatistic : ApiCall
    {
        public ApiScannerStatistic(ScannerStatisticArgs a)
            : base("appapi", "scanner_statistic", "scanner_id", a.ScannerId, "user_id", a.UserId, "vcf_id", a.VcfId,
                   "version", a.Version, "language", a.Language, "is_serial", a.IsSerial) { }
    }
}

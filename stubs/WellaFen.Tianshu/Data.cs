// Stand-in for WellaFen.Tianshu (see ProxySettings.cs): the data the service answers with.
using System.Collections.Generic;

namespace WellaFen.Tianshu.Data
{
    public class TagResult
    {
        public string TagId { get; set; }
        public string TagName { get; set; }

        /// <summary>Shown as the tag's text in lists.</summary>
        public override string ToString() { return TagName; }
    }

    public class Folder
    {
        public string Name { get; set; }
    }

    public class FolderList
    {
        public List<Folder> Folders { get; set; }
    }

    /// <summary>The addresses of a business account's services.</summary>
    public class ApiList
    {
        public List<string> CorpApi { get; set; }
        public List<string> TagApi { get; set; }
        public List<string> SyncApi { get; set; }
    }

    /// <summary>The addresses of a personal account's services, by category ("sapi", ...).</summary>
    public class ApiInfo
    {
        public Dictionary<string, List<string>> Categories { get; set; }
    }

    /// <summary>A personal account signed in.</summary>
    public class UserInfo
    {
        public ApiInfo Api { get; set; }
    }
}

namespace WellaFen.Tianshu.Data.Corp
{
    /// <summary>A business account signed in.</summary>
    public class UserInfo
    {
        public string Token { get; set; }
        public ApiList ApiList { get; set; }
    }

    public class TokenCheckResult
    {
        public string UserName { get; set; }
        public ApiList ApiList { get; set; }
    }

    public class PrivilegeTable
    {
        /// <summary>"y" when the account may manage scanners.</summary>
        public string ShowManageScanner { get; set; }
    }

    public class PurchaseProduct
    {
        public string PackageLevel { get; set; }
        /// <summary>Cards left.</summary>
        public string CrFastLeft { get; set; }
    }
}

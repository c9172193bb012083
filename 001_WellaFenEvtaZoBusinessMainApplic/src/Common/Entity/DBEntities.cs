/*
 * Describes the rows DbHelperBase reads and writes. Each persisted class maps by its lower-cased
 * name to a table, and each property tagged DbParameterAttribute maps to a column of the same
 * lower-cased name. Untagged properties are skipped on insert and update, but Get<T> still fills
 * them whenever a matching column exists.
 */
using System;
using System.Collections.Generic;
using WellaFen.Tianshu.Data;

namespace WellaFen.EvtaZo.Business.MainApplication.Common.Entity
{
    /// <summary>
    /// Marks a property as a stored column. Only an attribute of exactly this type counts, not a
    /// subclass.
    /// </summary>
    public class DbParameterAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks the row-key property used in the delete, update and add-or-update conditions.
    /// DbHelperBase uses only the first such property per type.
    /// </summary>
    public class KeyParameterAttribute : Attribute
    {
    }

    /// <summary>
    /// Maps to imagetagversion. Upload is an int stored in a tinyint column, and FrontLanguage
    /// needs the column that UserDbHelper adds to files from an older schema.
    /// </summary>
    public class ImageTagVersion
    {
        [DbParameterAttribute, KeyParameter]
        public string Id { get; set; }
        [DbParameterAttribute]
        public string FrontImagePath { get; set; }
        [DbParameterAttribute]
        public Byte[] FrontThumbnail { get; set; }
        [DbParameterAttribute]
        public string BackImagePath { get; set; }
        [DbParameterAttribute]
        public Byte[] BackThumbnail { get; set; }
        [DbParameterAttribute]
        public DateTime CreatedTime { get; set; }
        [DbParameterAttribute]
        public int Upload { get; set; }
        [DbParameterAttribute]
        public string MobileUserId { get; set; }
        [DbParameterAttribute]
        public string SessionId { get; set; }
        [DbParameterAttribute]
        public string ScanMode { get; set; }
        [DbParameterAttribute]
        public string TagId { get; set; }
        [DbParameterAttribute]
        public string FrontLanguage { get; set; }
        /// <summary>
        /// Not stored: it has no tag and no column, so it stays false after Get&lt;T&gt;.
        /// </summary>
        public bool IsBatchFirstImage { get; set; }
    }

    public class MobileUser
    {
        public MobileUser()
        {
            Tags = new List<TagResult>();
        }
        [DbParameterAttribute, KeyParameter]
        public string Id { get; set; }
        [DbParameterAttribute]
        public string Name { get; set; }
        [DbParameterAttribute]
        public string RealName { get; set; }
        [DbParameterAttribute]
        public string Email { get; set; }
        [DbParameterAttribute]
        public string Token { get; set; }
        /// <summary>
        /// Product and Tags are not stored. Tags starts as an empty list from the constructor
        /// rather than null.
        /// </summary>
        public string Product { get; set; }
        public List<TagResult> Tags { get; set; }
    }

    public class MobileUserSession
    {
        [DbParameterAttribute, KeyParameter]
        public string Id { get; set; }
        [DbParameterAttribute]
        public string MobileUserId { get; set; }
        /// <summary>
        /// LogInTime lower-cases to the logintime column.
        /// </summary>
        [DbParameterAttribute]
        public DateTime LogInTime { get; set; }
        [DbParameterAttribute]
        public DateTime LogOutTime { get; set; }
        [DbParameterAttribute]
        public Int64 ImageCount { get; set; }
        [DbParameterAttribute]
        public string SyncApi { get; set; }
    }

    /// <summary>
    /// The only entity here whose key is an int, mapped to DbType.Int32.
    /// </summary>
    public class ProxyConfiguration
    {
        [DbParameterAttribute, KeyParameter]
        public int Id { get; set; }
        [DbParameterAttribute]
        public int ProxyType { get; set; }
        [DbParameterAttribute]
        public string HttpAddress { get; set; }
        [DbParameterAttribute]
        public int HttpPort { get; set; }
        [DbParameterAttribute]
        public string HttpPassword { get; set; }
        [DbParameterAttribute]
        public string HttpUserName { get; set; }
        [DbParameterAttribute]
        public string SocksAddress { get; set; }
        [DbParameterAttribute]
        public int SocksPort { get; set; }
        [DbParameterAttribute]
        public string SocksUserName { get; set; }
        [DbParameterAttribute]
        public string SocksPassword { get; set; }

    }


    /// <summary>
    /// These rows are cached by SystemConfigurationCache, which finds them by Key rather than by
    /// Id.
    /// </summary>
    public class SystemConfiguration
    {
        [DbParameterAttribute, KeyParameter]
        public string Id { get; set; }
        [DbParameterAttribute]
        public string Key { get; set; }
        [DbParameterAttribute]
        public string Value { get; set; }
        [DbParameterAttribute]
        public string Comments { get; set; }
    }

    public class UserLoginRecordFirstVersion
    {
        [DbParameterAttribute, KeyParameter]
        public string Id { get; set; }
        [DbParameterAttribute]
        public string UserName { get; set; }
        [DbParameterAttribute]
        public string Password { get; set; }
        [DbParameterAttribute]
        public DateTime LastLoginTime { get; set; }
        /// <summary>
        /// RememberPassword and NeedShow are written as 1 or 0 and turned back into bools by
        /// Get&lt;T&gt;.
        /// </summary>
        [DbParameterAttribute]
        public bool RememberPassword { get; set; }
        [DbParameterAttribute]
        public int LoginType { get; set; }
        [DbParameterAttribute]
        public bool NeedShow { get; set; }
    }

    /// <summary>
    /// Carries no attributes, so the reflection helpers would find no columns for it.
    /// </summary>
    internal class ScanTaskRequest
    {
        public string SourceImageFilePath { get; set; }
        public string StoreImageFilePath { get; set; }
        public DateTime RequestTime { get; set; }
        public ScannerType ScannerType { get; set; }
    }
}

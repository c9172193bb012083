/*
 * Keeps one SQLite file per user, named after CurrentUserID, holding the image, user, session and
 * login-record tables. InitDb creates any table sqlite_master doesn't list. For tables that
 * already exist, it compares the DbVersion value from SystemConfigurationCache with CurrentVersion
 * and runs alter statements when the stored value is empty or older. At its end InitDb stores
 * CurrentVersion as DbVersion, which stops those alters from running again while that value holds.
 * GetDataTable returns a query's rows as a DataTable, without mapping them to entities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;

namespace WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections
{
    public class UserDbHelper : DbHelperBase
    {
        public UserDbHelper()
        {
            // CurrentUserID must be assigned before construction, or OpenConnection throws
            // ArgumentNullException. Its value becomes the file name: "abc" opens abc.db3.
            DatabaseName = CurrentUserID;
            OpenConnection();
        }

        public override void InitDb()
        {
            if (SqLiteConnection == null || SqLiteConnection.State == ConnectionState.Closed)
            {
                return;
            }
            var command = new SQLiteCommand(SqLiteConnection)
            {
                CommandText = @"SELECT name FROM sqlite_master WHERE type='table' ORDER BY name"
            };
            var dt = new DataTable();
            var reader = command.ExecuteReader();
            dt.Load(reader);
            var tableNames = new List<string>();
            foreach (DataRow dr in dt.Rows)
            {
                tableNames.AddRange(from object o in dr.ItemArray select o.ToString().ToLower());
            }
            // A missing image table is created together with its upload index; the else branch
            // handles a table left by an earlier schema.
            if (!tableNames.Contains("imagetagversion"))
            {
                command.CommandText =
                    @"Create Table 'imagetagversion' ('id' varchar(36) primary key not null,'frontimagepath' varchar(100) not null,'frontthumbnail' blob not null,'backimagepath' varchar(100) ,'backthumbnail' blob ,'createdtime' datetime not null,'upload' tinyint not null,'mobileuserid' varchar(36) not null,'scanmode' varchar(2) not null,'tagid' varchar(50) not null,'frontlanguage' varchar(50) not null,'sessionid' varchar(36) not null)";
                command.ExecuteNonQuery();
                command.CommandText = @"CREATE INDEX index_upload ON imagetagversion(upload)";
                command.ExecuteNonQuery();
            }
            else
            {
                var dbVersionString = SystemConfigurationCache.GetValue(SystemConfigurationKeys.DbVersion);
                if (string.IsNullOrEmpty(dbVersionString) || new Version(dbVersionString) < CurrentVersion)
                {
                    // IF EXISTS lets the drop succeed whether or not index_upload is present,
                    // before the index is recreated with two columns.
                    command.CommandText = @"drop INDEX IF EXISTS index_upload";
                    command.ExecuteNonQuery();
                    command.CommandText = @"CREATE INDEX index_upload ON imagetagversion(upload, mobileuserid)";
                    command.ExecuteNonQuery();
                    command.CommandText = @"alter table imagetagversion add column 'frontlanguage' varchar(50)";
                    command.ExecuteNonQuery();
                }
            }
            if (!tableNames.Contains("mobileuser"))
            {
                command.CommandText =
                    @"CREATE TABLE 'mobileuser' ('id' varchar(36) primary key not null,'name' varchar(100) not null,'realname' varchar(100),'email' varchar(100) ,'token' varchar(100) )";
                command.ExecuteNonQuery();
            }
            if (!tableNames.Contains("mobileusersession"))
            {
                command.CommandText =
                    @"CREATE TABLE 'mobileusersession' ('id' varchar(36) primary key not null,'mobileuserid' varchar(36) not null,'logintime' datetime not null,'logouttime' datetime,'imagecount' bigint,'syncapi' varchar(200) not null)";
                command.ExecuteNonQuery();
            }
            //region 账户选项
            if (!tableNames.Contains("userloginrecordfirstversion"))
            {
                // The bool properties of UserLoginRecordFirstVersion are written as 0 or 1 into
                // these tinyint columns.
                command.CommandText =
                    @"CREATE TABLE 'UserLoginRecordFirstVersion' ('id' varchar(100) primary key,'UserName' varchar(100),'Password' varchar(100),'NeedShow' tinyint not null,'RememberPassword' tinyint null,'LoginType' tinyint null,'LastLoginTime' datetime)";
                command.ExecuteNonQuery();
            }
            else
            {
                var dbVersionString = SystemConfigurationCache.GetValue(SystemConfigurationKeys.DbVersion);
                // Uses the same version test as the image table, adding RememberPassword and
                // LoginType to a login-record table from an older schema.
                if (string.IsNullOrEmpty(dbVersionString) || new Version(dbVersionString) < CurrentVersion)
                {
                    command.CommandText =
                        @"alter table UserLoginRecordFirstVersion add column 'RememberPassword' tinyint";
                    command.ExecuteNonQuery();
                    command.CommandText = @"alter table UserLoginRecordFirstVersion add column 'LoginType' tinyint";
                    command.ExecuteNonQuery();
                }
            }
            //endregion
            SystemConfigurationCache.SetValue(SystemConfigurationKeys.DbVersion, CurrentVersion.ToString());
        }

        public DataTable GetDataTable(string sql)
        {
            // Returns null when the connection isn't open. Load copies the rows into dataTable, so
            // disposing the reader and command afterwards leaves the returned table intact.
            if (SqLiteConnection.State != ConnectionState.Open)
            {
                return null;
            }
            using (var command = new SQLiteCommand(SqLiteConnection) { CommandText = sql })
            {
                var dataTable = new DataTable();
                using (var reader = command.ExecuteReader())
                {
                    dataTable.Load(reader);
                }
                return dataTable;
            }
        }

        #region CurrentUserID
        /// <summary>
        ///     Current user id string
        /// </summary>
        public static string CurrentUserID = string.Empty;
        #endregion
    }
}

/*
 * Opens the system-wide file CCBSSYSTEM.db3 at construction, and on InitDb creates whichever of
 * its two tables sqlite_master doesn't list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO;

namespace WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections
{
    public class SystemDbHelper : DbHelperBase
    {
        public SystemDbHelper()
        {
            // The name must be set before OpenConnection, which rejects an empty DatabaseName.
            DatabaseName = "CCBSSYSTEM";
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
                // Names are lower-cased, so the checks below match tables created as
                // 'SystemConfiguration' and 'ProxyConfiguration'.
                tableNames.AddRange(from object o in dr.ItemArray select o.ToString().ToLower());
            }
            if (!tableNames.Contains("systemconfiguration"))
            {
                command.CommandText =
                    @"CREATE TABLE 'SystemConfiguration' ('id' varchar(36) primary key not null ,'key' varchar(100) not null,'value' varchar(100) not null,'comments' varchar(100))";
                command.ExecuteNonQuery();

                // This must run after the CREATE, because the first use of
                // SystemConfigurationCache queries and inserts into SystemConfiguration. A fresh
                // system database is thereby stamped with CurrentVersion.
                SystemConfigurationCache.SetValue("DbVersion", CurrentVersion.ToString());
            }
            if (!tableNames.Contains("proxyconfiguration"))
            {
                command.CommandText =
                    @"CREATE TABLE 'ProxyConfiguration' ('id' int primary key  ,'proxytype' int ,'httpaddress' varchar(100) ,'HttpPort' int ,'HttpPassword' varchar(100) ,'HttpUserName' varchar(100) ,'SocksAddress' varchar(100) ,'SocksPort' int ,'SocksUserName' varchar(100) ,'sockspassword' varchar(100))";
                command.ExecuteNonQuery();
            }
        }
    }
}

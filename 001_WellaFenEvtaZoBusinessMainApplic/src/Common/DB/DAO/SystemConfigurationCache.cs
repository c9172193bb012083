/*
 * Keeps SystemConfiguration rows from the system database in memory, keyed by configuration key.
 * The static constructor loads seven known keys, inserting an empty-valued row for any key the
 * table lacks. GetValue then reads only the dictionary, while SetValue re-reads or creates the
 * row, replaces the cache entry and writes the new value back.
 */
using System;
using System.Collections.Generic;
using WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;

namespace WellaFen.EvtaZo.Business.MainApplication.Common.DB.DAO
{
    static class SystemConfigurationCache
    {
        private static readonly Dictionary<string, SystemConfiguration> ConfigDic;
        /// <summary>
        /// Opens its own connection to CCBSSYSTEM.db3 without calling InitDb, so the
        /// SystemConfiguration table must already exist.
        /// </summary>
        private static readonly SystemDbHelper Dao = new SystemDbHelper();

        static SystemConfigurationCache()
        {
            ConfigDic = new Dictionary<string, SystemConfiguration>();
            ConfigDic.Clear();

            var keys = new[]
                           {
                               SystemConfigurationKeys.DefaultScannerType,
                               SystemConfigurationKeys.IsTestMode, SystemConfigurationKeys.IsMandatory,
                               SystemConfigurationKeys.IsAccountLogin, SystemConfigurationKeys.ScanMode,
                               SystemConfigurationKeys.DbVersion, SystemConfigurationKeys.FrontLanguage
                           };

            foreach (var key in keys)
            {
                var config = GetAndBuildConfig(key);
                ConfigDic.Add(key, config);
            }
        }

        public static string GetValue(string key, string defaultValue = null)
        {
            // A key that was neither preloaded nor set returns defaultValue without touching the
            // database.
            return ConfigDic.ContainsKey(key) ? ConfigDic[key].Value : defaultValue;
        }

        public static void SetValue(string key, string value)
        {
            var config = GetAndBuildConfig(key);
            // The cached object and the one updated below are the same reference, so the cache
            // holds the new value as well.
            ConfigDic[config.Key] = config;
            config.Value = value;
            Dao.Update(config);
        }

        private static SystemConfiguration GetAndBuildConfig(string key)
        {
            // Single quotes are doubled for the SQL literal: a'b becomes 'a''b'.
            var escapedKey = (key ?? string.Empty).Replace("'", "''");
            var configurationList = Dao.Get<SystemConfiguration>(string.Format("SELECT * FROM SystemConfiguration WHERE Key='{0}'", escapedKey));
            // Get returns null for a closed connection. A missing row is inserted with a new Guid
            // id and an empty value.
            if (configurationList == null || configurationList.Count == 0)
            {
                var newConfig = new SystemConfiguration { Id = Guid.NewGuid().ToString(), Key = key, Value = "" };

                Dao.Add(newConfig);

                return newConfig;
            }

            return configurationList[0];
        }
    }
}

/*
 * Maps plain objects to SQLite rows by reflection and runs raw SQL over one connection per helper
 * instance. A subclass assigns DatabaseName and calls OpenConnection, which opens or creates a
 * .db3 file under the local application data folder. InitDb is the subclass hook that creates or
 * migrates tables on that connection. Add, Delete, Update and AddOrUpdate take the table from the
 * object's lower-cased type name, the columns from properties tagged DbParameterAttribute, and the
 * row key from the first KeyParameterAttribute property. Get<T> maps query rows back to new T
 * objects by lower-cased property name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;

namespace WellaFen.EvtaZo.Business.MainApplication.Common.DB.Connections
{
    public abstract class DbHelperBase : IDisposable
    {
        /// <summary>
        /// Set only by OpenConnection. The public methods read its State without a null check, so
        /// OpenConnection must run before any of them.
        /// </summary>
        protected SQLiteConnection SqLiteConnection;
        /// <summary>
        /// Static, so this one lock serializes Add, Delete, Update, ExecuteSql and GetCount across
        /// every instance of every subclass, even instances open on different database files.
        /// </summary>
        private static readonly object Lock = new object();

        public abstract void InitDb();

        protected void OpenConnection()
        {
            // DatabaseName must be assigned by the subclass before this call. An empty name throws
            // ArgumentNullException before any folder or file is touched.
            if (DatabaseName == string.Empty)
            {
                throw new ArgumentNullException();
            }
            // The file lives at
            // <LocalApplicationData>\EvtaZoConnectorforScanners\<DatabaseName>.db3, so
            // DatabaseName "CCBSSYSTEM" gives CCBSSYSTEM.db3 in that folder. The folder is created
            // first so that opening the file doesn't fail on a missing directory.
            var dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScanners");
            if (!Directory.Exists(dbPath))
            {
                Directory.CreateDirectory(dbPath);
            }

            var connectionBuilder = new SQLiteConnectionStringBuilder
                                        {
                                            DataSource = Path.Combine(dbPath,
                                                                      string.Format("{0}.db3", DatabaseName))
                                        };
            // A still-open earlier connection is closed before the field is overwritten, so
            // calling this again doesn't leave the old connection open.
            if (SqLiteConnection != null && SqLiteConnection.State != ConnectionState.Closed)
            {
                SqLiteConnection.Close();
            }

            SqLiteConnection = new SQLiteConnection(connectionBuilder.ToString());
            SqLiteConnection.Open();
        }

        private void CloseConnection()
        {
            if (SqLiteConnection == null || SqLiteConnection.State == ConnectionState.Closed)
            {
                return;
            }
            SqLiteConnection.Close();
        }

        protected string DatabaseName = string.Empty;
        protected Version CurrentVersion = new Version(2, 4, 3, 1);

        public void Dispose()
        {
            CloseConnection();
        }

        /// <summary>
        /// add a record
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public void Add(object obj)
        {
            // Returns silently unless the connection is open. For a SystemConfiguration this
            // builds: insert into systemconfiguration("id","key","value","comments") values
            // (@id,@key,@value,@comments). The columns follow the order GetProperties returns, and
            // each parameter carries the property's current value.
            if (SqLiteConnection.State != ConnectionState.Open)
            {
                return;
            }
            var type = obj.GetType();
            var properties = type.GetProperties();
            lock (Lock)
            {
                var command = new SQLiteCommand(SqLiteConnection);
                var fieldsBuilder = new StringBuilder();
                var valuesBuilder = new StringBuilder();
                const string prototype = "insert into {0}({1}) values ({2})";
                var index = 0;
                foreach (var propertyInfo in properties)
                {//有 DbParameter 属性的才会插入
                    var dbAttributes =
                        propertyInfo.GetCustomAttributes(typeof (DbParameterAttribute), false).ToList();
                    // Properties without the tag, such as ImageTagVersion.IsBatchFirstImage, are
                    // left out of the insert.
                    if (!dbAttributes.Any())
                    {
                        continue;
                    }
                    // GetCustomAttributes also returns subclasses of the attribute. This test
                    // keeps the property only when at least one attribute is exactly
                    // DbParameterAttribute.
                    if (!dbAttributes.All(attribute => attribute.GetType() != typeof(DbParameterAttribute)))
                    {
                        fieldsBuilder.Append(string.Format("\"{0}\",", propertyInfo.Name.ToLower()));
                        valuesBuilder.Append(string.Format("@{0},", propertyInfo.Name.ToLower()));
                        // Column and parameter names are the property name lower-cased:
                        // FrontImagePath becomes column "frontimagepath" and parameter
                        // @frontimagepath. index points at the parameter just added, so its value
                        // can be set.
                        command.Parameters.Add(new SQLiteParameter(
                            string.Format("@{0}", propertyInfo.Name.ToLower()),
                            ConvertSystemTypeToDbType(propertyInfo.PropertyType)));
                        command.Parameters[index].Value = propertyInfo.GetValue(obj, null);
                        index++;
                    }
                }
                // Drops the trailing comma that each append left. If no property qualified, both
                // builders are empty and setting Length to -1 throws ArgumentOutOfRangeException
                // before any statement runs.
                fieldsBuilder.Length = fieldsBuilder.Length - 1;
                valuesBuilder.Length = valuesBuilder.Length - 1;
                command.CommandText = string.Format(prototype,
                                                    type.Name.ToLower(),
                                                    fieldsBuilder,
                                                    valuesBuilder);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// delete a record of a table
        /// </summary>
        /// <param name="obj"></param>
        public void Delete(object obj)
        {
            // Deletes the row whose key column equals obj's value for the first
            // KeyParameterAttribute property found. The loop breaks there, so only one column ever
            // forms the condition, and Parameters[0] is that single parameter.
            if (SqLiteConnection.State != ConnectionState.Open)
            {
                return;
            }
            var type = obj.GetType();
            PropertyInfo[] properties = type.GetProperties();
            lock (Lock)
            {
                var command = new SQLiteCommand(SqLiteConnection);
                var builder = new StringBuilder();
                builder.Append(string.Format("delete from {0} where ", type.Name.ToLower()));
                foreach (var propertyInfo in properties)
                {//有 KeyParameter 属性的才会作为delete的查询条件
                    var keyAttributes = propertyInfo.GetCustomAttributes(typeof(KeyParameterAttribute), false).ToList();
                    if (!keyAttributes.Any())
                    {
                        continue;
                    }
                    if (!keyAttributes.All(attribute => attribute.GetType() != typeof(KeyParameterAttribute)))
                    {
                        builder.Append(string.Format("{0}=@{0}", propertyInfo.Name.ToLower()));
                        command.Parameters.Add(new SQLiteParameter(
                            string.Format("@{0}", propertyInfo.Name.ToLower()),
                            ConvertSystemTypeToDbType(propertyInfo.PropertyType)));
                        command.Parameters[0].Value = propertyInfo.GetValue(obj, null);
                        break;
                    }
                }
                command.CommandText = builder.ToString();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// update a record 
        /// </summary>
        /// <param name="obj"></param>
        public void Update(object obj)
        {
            // Rewrites every tagged column of the row matched by the first key property. For a
            // SystemConfiguration the text is: update systemconfiguration set
            // "id"=@id,"key"=@key,"value"=@value,"comments"=@comments where "id"=@id.
            if (SqLiteConnection.State != ConnectionState.Open)
            {
                return;
            }
            var type = obj.GetType();
            var properties = type.GetProperties();
            lock (Lock)
            {
                var command = new SQLiteCommand(SqLiteConnection);
                var fieldsSetBuilder = new StringBuilder();
                fieldsSetBuilder.Append(string.Format("update {0} set ", type.Name.ToLower()));
                var index = 0;
                foreach (var propertyInfo in properties)
                {//有 DbParameter 属性的才会更新
                    var dbAttributes = propertyInfo.GetCustomAttributes(typeof(DbParameterAttribute), false).ToList();
                    if (!dbAttributes.Any())
                    {
                        continue;
                    }
                    if (!dbAttributes.All(attribute => attribute.GetType() != typeof(DbParameterAttribute)))
                    {
                        fieldsSetBuilder.Append(string.Format("\"{0}\"=@{0},", propertyInfo.Name.ToLower()));
                        command.Parameters.Add(new SQLiteParameter(
                            string.Format("@{0}", propertyInfo.Name.ToLower()),
                            ConvertSystemTypeToDbType(propertyInfo.PropertyType)));
                        command.Parameters[index].Value = propertyInfo.GetValue(obj, null);
                        index++;
                    }
                }
                // Removes the comma after the last set clause so that " where " follows a complete
                // list.
                fieldsSetBuilder.Remove(fieldsSetBuilder.Length - 1, 1);
                fieldsSetBuilder.Append(" where ");
                foreach (var propertyInfo in properties)
                {//有 KeyParameter 属性的才会作为查询条件
                    var keyAttributes = propertyInfo.GetCustomAttributes(typeof(KeyParameterAttribute), false).ToList();
                    if (!keyAttributes.Any())
                    {
                        continue;
                    }
                    if (!keyAttributes.All(attribute => attribute.GetType() != typeof(KeyParameterAttribute)))
                    {
                        fieldsSetBuilder.Append(string.Format("\"{0}\"=@{0}", propertyInfo.Name.ToLower()));
                        command.Parameters.Add(new SQLiteParameter(
                            string.Format("@{0}", propertyInfo.Name.ToLower()),
                            ConvertSystemTypeToDbType(propertyInfo.PropertyType)));
                        command.Parameters[0].Value = propertyInfo.GetValue(obj, null);
                        break;
                    }
                }
                command.CommandText = fieldsSetBuilder.ToString();
                command.ExecuteNonQuery();
            }
        }
        public void AddOrUpdate(object obj)
        {
            // Looks up the row by key, then delegates: Update when the select returns at least one
            // row, Add otherwise. For example, an existing Id goes to Update, while a fresh Guid
            // Id finds nothing and goes to Add.
            if (SqLiteConnection.State != ConnectionState.Open)
            {
                return;
            }

            var type = obj.GetType();
            PropertyInfo[] properties = type.GetProperties();

            var command = new SQLiteCommand(SqLiteConnection);
            var keyBuilder = new StringBuilder();
            keyBuilder.Append(string.Format("select * from {0} where ", type.Name.ToLower()));
            foreach (var propertyInfo in properties)
            {//有 KeyParameter 属性的才会作为查询条件
                var keyAttributes = propertyInfo.GetCustomAttributes(typeof(KeyParameterAttribute), false).ToList();
                if (!keyAttributes.Any())
                {
                    continue;
                }
                if (!keyAttributes.All(attribute => attribute.GetType() != typeof(KeyParameterAttribute)))
                {
                    keyBuilder.Append(string.Format("\"{0}\"=@{0}", propertyInfo.Name.ToLower()));
                    command.Parameters.Add(new SQLiteParameter(
                                        string.Format("@{0}", propertyInfo.Name.ToLower()),
                                        ConvertSystemTypeToDbType(propertyInfo.PropertyType)));
                    command.Parameters[0].Value = propertyInfo.GetValue(obj, null);
                    break;
                }
            }
            var existsRecordDt = new DataTable();
            command.CommandText = keyBuilder.ToString();
            var reader = command.ExecuteReader();
            existsRecordDt.Load(reader);
            if (existsRecordDt.Rows.Count > 0)
            {
                Update(obj);
            }
            else
            {
                Add(obj);
            }
        }

        public List<T> Get<T>(string sql)
        {
            // Runs sql exactly as given and builds one T per row through T's parameterless
            // constructor. Returns null rather than an empty list when the connection isn't open,
            // so callers must check for null.
            if (SqLiteConnection.State != ConnectionState.Open)
            {
                return null;
            }
            var command = new SQLiteCommand(SqLiteConnection)
            {
                CommandText = sql
            };
            var dataTable = new DataTable();
            var reader = command.ExecuteReader();
            // With constraints turned off, key or not-null rules taken from the reader's schema
            // aren't checked while the rows load.
            var dataSet = new DataSet { EnforceConstraints = false };
            dataSet.Tables.Add(dataTable);
            dataSet.Load(reader, LoadOption.OverwriteChanges, dataTable);
            var returnList = new List<T>();

            var param = typeof(T);

            foreach (DataRow dr in dataTable.Rows)
            {
                var properties = param.GetProperties();

                var temp = Activator.CreateInstance<T>();

                foreach (var propertyInfo in properties)
                {
                    // A property is filled only when a column with its lower-cased name exists.
                    // Properties without a column, or whose cell is DBNull, keep their default.
                    // The indexer uses the original-cased name, which DataTable resolves
                    // case-insensitively.
                    if (dataTable.Columns.Contains(propertyInfo.Name.ToLower()))
                    {
                        var value = dr[propertyInfo.Name];
                        if (value != DBNull.Value)
                        {
                            // Bools are stored as integers, so 0 reads back as false and any other
                            // number as true: 1 → true. Other values are assigned as read, and
                            // SetValue throws ArgumentException if the cell's type doesn't fit the
                            // property.
                            if (propertyInfo.PropertyType == typeof(bool))
                            {
                                value = Convert.ToInt32(value) == 0 ? false : true;//true为1，false为0来表示，故此处转换一下
                            }
                            propertyInfo.SetValue(temp, value, null);
                        }
                    }
                }
                returnList.Add(temp);
            }
            return returnList;
        }

        public void ExecuteSql(string sql)
        {
            if (SqLiteConnection.State != ConnectionState.Open)
            {
                return;
            }
            lock (Lock)
            {
                DbCommand command = new SQLiteCommand(SqLiteConnection) { CommandText = sql };
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Picks the parameter DbType. bool and int both become Int32, so a bool is written as 1 or
        /// 0, matching the conversion in Get&lt;T&gt;. Any type not listed, such as double or a
        /// nullable, falls through to DbType.Object.
        /// </summary>
        private static DbType ConvertSystemTypeToDbType(Type type)
        {
            if (type == typeof(bool))
            {
                return DbType.Int32;
            }
            if (type == typeof(string))
            {
                return DbType.String;
            }
            if (type == typeof(int))
            {
                return DbType.Int32;
            }
            if (type == typeof(long))
            {
                return DbType.Int64;
            }
            if (type == typeof(DateTime))
            {
                return DbType.DateTime;
            }
            if (type == typeof(byte[]))
            {
                return DbType.Binary;
            }
            return DbType.Object;
        }

        public long GetCount(string sql)
        {
            var intValue = 0L;
            // Returns 0 when the connection isn't open. Otherwise every cell of every row goes
            // through long.Parse and the last one wins, so for "select count(*) from
            // imagetagversion" the single cell gives the count. An empty result returns 0, and a
            // NULL or non-numeric cell throws FormatException.
            if (SqLiteConnection.State != ConnectionState.Open)
            {
                return 0;
            }
            lock (Lock)
            {
                var command = new SQLiteCommand(SqLiteConnection) { CommandText = sql };
                var dataTable = new DataTable();
                var reader = command.ExecuteReader();
                var dataSet = new DataSet { EnforceConstraints = false };
                dataSet.Tables.Add(dataTable);
                dataSet.Load(reader, LoadOption.OverwriteChanges, dataTable);

                foreach (DataRow dr in dataTable.Rows)
                {
                    foreach (var item in dr.ItemArray)
                    {
                        intValue = long.Parse(item.ToString());
                    }
                }
            }
            return intValue;
        }
    }
}

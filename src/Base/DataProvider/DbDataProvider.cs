/*
 * Runs SQL through one ADO.NET provider, rewriting each :NAME placeholder into a freshly numbered
 * command parameter whose value comes from the parameter object. Outside a transaction every call
 * opens and disposes its own connection. BeginTransaction stores a connection and transaction in
 * fields that Exec reuses until CommitTransaction or Dispose clears them. Select methods fill a
 * DataTable through the provider's data adapter and can map its rows onto objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Evvonex.Base.DataProvider
{
    /// <summary>
    /// 基于ADO.NET的数据库访问,事务外每次调用打开一次连接
    /// </summary>
    public class DbDataProvider : IDataProvider
    {
        /// <summary>
        /// 字符串常量原样保留,:NAME 为参数(PostgreSQL的 :: 转换除外)
        /// </summary>
        private static readonly Regex sParamRegex = new Regex(@"'[^']*'|(?<!:):([A-Za-z_]\w*)");

        private readonly DbProviderFactory factory;
        private readonly string marker;
        private readonly string connStr;
        private readonly int? commandTimeout;
        private readonly IsolationLevel? isolationLevel;
        private DbConnection conn;
        private DbTransaction trans;

        public event Action<string> OnExecSql;

        public DbDataProvider(DbProviderFactory factory, string marker, string connStr, int? commandTimeout, IsolationLevel? isolationLevel)
        {
            this.factory = factory;
            this.marker = marker;
            this.connStr = connStr;
            this.commandTimeout = commandTimeout;
            this.isolationLevel = isolationLevel;
        }

        private DbConnection Open()
        {
            var cn = factory.CreateConnection();
            cn.ConnectionString = connStr;
            cn.Open();
            return (cn);
        }

        /// <summary>
        /// A DataRow is read by column name and throws if that column is missing. Any other object
        /// is read through a public instance property matched ignoring case. A null param, a
        /// missing property or a null value all become DBNull, so the parameter is bound as SQL
        /// NULL.
        /// </summary>
        private static object GetParamValue(object param, string name)
        {
            object value = null;
            if (param is DataRow row)
                value = row[name];
            else if (param != null)
                value = param.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(param);
            return (value ?? DBNull.Value);
        }

        /// <summary>
        /// 每处 :NAME 绑定为各自的位置参数后执行
        /// </summary>
        private T Exec<T>(string sql, object param, Func<DbCommand, T> func)
        {
            OnExecSql?.Invoke(sql);
            var cn = conn ?? Open();
            try
            {
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = trans;
                    if (commandTimeout.HasValue)
                        cmd.CommandTimeout = commandTimeout.Value;
                    cmd.CommandText = sParamRegex.Replace(sql, m =>
                    {
                        if (!m.Groups[1].Success)
                            return (m.Value);
                        var p = cmd.CreateParameter();
                        // Names are numbered by the count added so far, so repeated placeholders
                        // bind separately: "A=:ID OR B=:ID" with "@" becomes "A=@p0 OR B=@p1",
                        // both holding the ID value.
                        p.ParameterName = "p" + cmd.Parameters.Count;
                        p.Value = GetParamValue(param, m.Groups[1].Value);
                        cmd.Parameters.Add(p);
                        // With "?" only the marker is written, so ODBC matches parameters by the
                        // order they were added, which is their order in the text.
                        return (marker == "?" ? marker : marker + p.ParameterName);
                    });
                    return (func(cmd));
                }
            }
            finally
            {
                if (conn == null)
                    cn.Dispose();
            }
        }

        public DataTable SelectTable(string sql, object param, int pageInx = 0, int pageSize = 0)
        {
            return (Exec(sql, param, cmd =>
            {
                var table = new DataTable();
                using (var adapter = factory.CreateDataAdapter())
                {
                    adapter.SelectCommand = cmd;
                    // Fill's first argument is a starting record index, so pageInx counts from
                    // zero: pageInx 2 with pageSize 20 skips 40 rows and keeps the next 20.
                    if (pageSize > 0)
                        adapter.Fill(pageInx * pageSize, pageSize, table);
                    else
                        adapter.Fill(table);
                }
                return (table);
            }));
        }

        public List<T> SelectList<T>(string sql, object param, int pageInx = 0, int pageSize = 0) where T : new()
        {
            var table = SelectTable(sql, param, pageInx, pageSize);
            return (table.Rows.Cast<DataRow>().Select(ToObject<T>).ToList());
        }

        public T SelectObject<T>(string sql, object param) where T : new()
        {
            return (SelectList<T>(sql, param).FirstOrDefault());
        }

        /// <summary>
        /// 列按名称(不区分大小写)填充同名属性
        /// </summary>
        private static T ToObject<T>(DataRow row) where T : new()
        {
            var obj = new T();
            foreach (DataColumn col in row.Table.Columns)
            {
                var prop = typeof(T).GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                object value = row[col];
                if (prop == null || !prop.CanWrite || value is DBNull)
                    continue;
                // Convert.ChangeType cannot target Nullable<T>, so the underlying type is used:
                // for an int? property a decimal 5m becomes 5. Values already of that type are
                // assigned unchanged.
                var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                prop.SetValue(obj, type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
            }
            return (obj);
        }

        public int ExecuteNonQuery(string sql, object param = null)
        {
            return (Exec(sql, param, cmd => cmd.ExecuteNonQuery()));
        }

        public void BulkCopy(string tableName, DataTable table)
        {
            var cols = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // One INSERT with a :COLUMN placeholder per column, e.g. columns ID and NAME give
            // "INSERT INTO T(ID,NAME) VALUES(:ID,:NAME)". It runs once per row, with that row as
            // the parameter source.
            string sql = string.Format("INSERT INTO {0}({1}) VALUES({2})", tableName, string.Join(",", cols), string.Join(",", cols.Select(c => ":" + c)));
            foreach (DataRow row in table.Rows)
                ExecuteNonQuery(sql, row);
        }

        public void BeginTransaction()
        {
            conn = Open();
            trans = isolationLevel.HasValue ? conn.BeginTransaction(isolationLevel.Value) : conn.BeginTransaction();
        }

        public void CommitTransaction()
        {
            trans.Commit();
            Dispose();
        }

        /// <summary>
        /// 未提交的事务回滚,关闭连接
        /// </summary>
        public void Dispose()
        {
            // Clearing the fields makes later calls open their own connections again; with no
            // transaction open this does nothing.
            trans?.Dispose();
            conn?.Dispose();
            trans = null;
            conn = null;
        }
    }
}

/*
 * Maps a provider name from configuration to an ADO.NET factory and a parameter prefix, then wraps
 * them with the connection settings in a new DbDataProvider on each call. Each returned instance
 * keeps its own connection and transaction state, so separate calls share none.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Evvonex.Base.DataProvider
{
    public static class DataProviderFactory
    {
        /// <summary>
        /// 提供者名称 => (ADO.NET工厂, 参数名前缀;"?"表示位置参数)
        /// </summary>
        private static readonly Dictionary<string, (DbProviderFactory factory, string marker)> sProviders = new Dictionary<string, (DbProviderFactory, string)>()
        {
            {"MySqlProvider", (MySqlConnector.MySqlConnectorFactory.Instance, "@")},
            {"OracleProvider", (Oracle.ManagedDataAccess.Client.OracleClientFactory.Instance, ":")},
            {"PostgreProvider", (Npgsql.NpgsqlFactory.Instance, "@")},
            {"SqlServerProvider", (Microsoft.Data.SqlClient.SqlClientFactory.Instance, "@")},
            {"SybaseProvider", (System.Data.Odbc.OdbcFactory.Instance, "?")},
        };

        /// <summary>
        /// 获取数据库访问实例
        /// </summary>
        /// <param name="providerName">Dbtype名称</param>
        /// <param name="connStr">连接字符串</param>
        /// <param name="commandTimeout">命令超时(秒),0为不限</param>
        /// <param name="isolationLevel">事务隔离级别</param>
        public static IDataProvider GetProvider(string providerName, string connStr, int? commandTimeout = null, IsolationLevel? isolationLevel = null)
        {
            // An unknown name makes the indexer throw KeyNotFoundException, and names are matched
            // case-sensitively.
            var provider = sProviders[providerName];
            return (new DbDataProvider(provider.factory, provider.marker, connStr, commandTimeout, isolationLevel));
        }
    }
}

/*
 * Contract that DbDataProvider implements: queries returning a table, a list or one object,
 * non-query execution, table inserts, and a transaction that spans calls until it is committed or
 * disposed. Disposing releases any open transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Evvonex.Base.DataProvider
{
    /// <summary>
    /// 数据库访问接口,SQL参数写作 :NAME,取参数对象同名属性(不区分大小写)
    /// </summary>
    public interface IDataProvider : IDisposable
    {
        /// <summary>
        /// 执行SQL前触发
        /// </summary>
        event Action<string> OnExecSql;

        /// <summary>
        /// pageInx counts from zero, and a pageSize of 0 returns all rows.
        /// </summary>
        List<T> SelectList<T>(string sql, object param, int pageInx = 0, int pageSize = 0) where T : new();

        T SelectObject<T>(string sql, object param) where T : new();

        DataTable SelectTable(string sql, object param, int pageInx = 0, int pageSize = 0);

        int ExecuteNonQuery(string sql, object param = null);

        /// <summary>
        /// 将表中所有行按列名插入到tableName
        /// </summary>
        void BulkCopy(string tableName, DataTable table);

        void BeginTransaction();

        void CommitTransaction();
    }
}

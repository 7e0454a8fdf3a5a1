/*
 * Builds and runs an UPDATE for an instance, using the type given to the constructor. The table is
 * that type's upper-cased name. GridKey properties declared directly on the type form WHERE, and
 * its other non-null properties form SET. The instance itself supplies every parameter value.
 */
using Evvonex.Base.DataProvider;
using System;
using System.Linq;
using System.Reflection;

namespace Evvonex.DalUtils
{
    /// <summary>
    /// 表对象,表名为类型名
    /// </summary>
    public class Dao
    {
        private readonly Type daoType;

        public Dao(Type type)
        {
            daoType = type;
        }

        /// <summary>
        /// 按GridKey更新该类型声明的非空属性
        /// </summary>
        public int Update(IDataProvider provider)
        {
            var props = daoType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            var keys = props.Where(p => p.GetCustomAttribute<BfDalFieldAttribute>()?.Usage == BfDalFieldUsage.GridKey).ToList();
            var fields = props.Except(keys).Where(p => p.GetValue(this) != null);
            // For a type Item with key ID and Name set to "x", this gives "UPDATE ITEM SET
            // Name=:Name WHERE ID=:ID".
            string sql = string.Format("UPDATE {0} SET {1} WHERE {2}", daoType.Name.ToUpper(),
                string.Join(",", fields.Select(p => p.Name + "=:" + p.Name)),
                string.Join(" AND ", keys.Select(p => p.Name + "=:" + p.Name)));
            return (provider.ExecuteNonQuery(sql, this));
        }
    }
}

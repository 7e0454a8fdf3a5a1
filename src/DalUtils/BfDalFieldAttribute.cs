/*
 * Gives properties a role for Dao; GridKey properties form the WHERE clause of Dao.Update instead
 * of its SET list.
 */
using System;

namespace Evvonex.DalUtils
{
    public enum BfDalFieldUsage
    {
        /// <summary>
        /// 主键
        /// </summary>
        GridKey = 1,
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class BfDalFieldAttribute : Attribute
    {
        public BfDalFieldAttribute(BfDalFieldUsage usage)
        {
            Usage = usage;
        }

        public BfDalFieldUsage Usage { get; }
    }
}

/*
 * Maps a destination's SERVICE name to a fresh IDataSyncService instance. The static constructor
 * registers DbSyncService, ApiSyncService and MongoSyncService, Reigter can add more, and
 * GetService looks up a type by its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvonex.WindowsService.DataSync
{
    public static class DataSyncServiceFactory
    {
        /// <summary>
        /// 数据库服务集合
        /// </summary>
        static readonly List<Type> registedServices;

        public static IReadOnlyCollection<Type> Services
        {
            get { return registedServices.AsReadOnly(); }
        }

        static DataSyncServiceFactory()
        {
            registedServices = new List<Type>();
            Reigter<DbSyncService>();
            Reigter<ApiSyncService>();
            Reigter<MongoSyncService>();

        }
        /// <summary>
        /// 注册到中转站
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public static void Reigter<T>()
           where T : IDataSyncService
        {
            // A type that is already registered is not added again.
            if (registedServices.Contains(typeof(T)))
                return;
            registedServices.Add(typeof(T));
        }

        /// <summary>
        /// 获取数据库服务
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static IDataSyncService GetService(string name)
        {
            // An empty or null name selects DbSyncService without consulting the registry.
            if (string.IsNullOrEmpty(name))
                return (new DbSyncService());


            // Matches the type's short name case-insensitively, e.g. "mongosyncservice" finds
            // MongoSyncService.
            var mtype = registedServices.FirstOrDefault(e => string.Compare(e.Name, name, true) == 0);
            if (null == mtype)
                throw new Base.BfException(name + "服务未注册");
            // Needs a public parameterless constructor; each call returns a new instance.
            return ((IDataSyncService)mtype.GetConstructor(Type.EmptyTypes).Invoke(new object[0]));
        }
    }
}

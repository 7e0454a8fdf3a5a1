/*
 * Adds decrypted access to a connection's stored strings and a page size for reading source data.
 * The page size comes from the provider type when no explicit limit is stored.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Evvonex.WindowsService.DataSync
{
    public class DbconnModel : DataSync_Dbconn
    {
        /// <summary>
        /// Default rows per page by provider type; OracleProvider gets 15000, for example.
        /// </summary>
        private static readonly Dictionary<Dbtype, int> sMaxAllowedDataCntMap = new Dictionary<Dbtype, int>()
        {
            {Dbtype.OracleProvider,15000},
            {Dbtype.MySqlProvider,10000},
            {Dbtype.SqlServerProvider,10000},
            {Dbtype.PostgreProvider,7000},
            {Dbtype.SybaseProvider,7000},
        };

        [JsonIgnore]
        public Dictionary<Dbtype, int> DbMaxAllowedDataCntMap
        {
            get { return sMaxAllowedDataCntMap; }
        }

        [JsonIgnore]
        public string ConnStr
        {
            // Reading decrypts CONNECTION on each access, and assigning stores the encrypted form.
            get { return DataSyncCryptor.Decyrpt(CONNECTION); }
            set { CONNECTION = DataSyncCryptor.Encyrpt(value); }
        }

        /// <summary>
        /// 启用删除数据同步
        /// </summary>
        public bool EnableRemove
        {
            // A null or non-positive OFFDEL means deletes are synced.
            get => !OFFDEL.HasValue || OFFDEL.Value <= 0;
            set => OFFDEL = (value ? 0 : 1);
        }



        [JsonIgnore]
        public int MaxAllowedDataCnt
        {
            get
            {
                if (MAX_ALLOWED_CNT == null)
                {
                    // PROVIDER text is matched against Dbtype member names, and the default found
                    // is cached into MAX_ALLOWED_CNT so later reads skip the lookup;
                    // "PostgreProvider" yields 7000.
                    Enum.TryParse<Dbtype>(PROVIDER, out var dp);
                    MAX_ALLOWED_CNT = sMaxAllowedDataCntMap[dp];
                }
                return MAX_ALLOWED_CNT.Value;
            }
            set { MAX_ALLOWED_CNT = value; }
        }

        [JsonIgnore]
        public string ConnInformation
        {
            get { return DataSyncCryptor.Decyrpt(CONNINFO); }
            set { CONNINFO = DataSyncCryptor.Encyrpt(value); }
        }
    }
}

using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Lib_Shared.Cache
{
    /// <summary>
    /// Records cache rebuild requests in two tables and posts them to the "createcache" storage
    /// queue. Each public call opens its own connections, so it holds no open state between calls.
    /// </summary>
    public class CacheService : ICacheService
    {
        #region Properties

        private readonly string _dbConnString;
        private readonly string _storageConnString;
        private const string CACHE_QUEUE_NAME = "createcache";

        /// <summary>
        /// Hook to replace call to SaveRequestToDb, useful for unit testing
        /// </summary>
        public Action<int, StoreEventType, DateTime> SaveRequestToDbHook { get; set; }

        /// <summary>
        /// Hook to replace call to SaveRequestToDbV4, useful for unit testing
        /// </summary>
        public Action<int, UpdatedObject, DateTime> SaveRequestToDbV4Hook { get; set; }


        /// <summary>
        /// Hook to replace call to PostRequestToQueue, useful for unit testing
        /// </summary>
        public Action<CacheQueue> PostRequestToQueueHook { get; set; }

        /// <summary>
        /// Getter for UTCNow, useful for faking out DateTime for unit testing
        /// </summary>
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        #endregion

        #region Constructor(s)

        public CacheService(string dbConnString, string storageConnString)
        {
            _dbConnString = dbConnString;
            _storageConnString = storageConnString;

            // The hooks start out pointing at the real methods, so a caller only overrides the
            // ones a test needs to fake.
            SaveRequestToDbHook = SaveRequestToDb;
            SaveRequestToDbV4Hook = SaveRequestToDbV4;
            PostRequestToQueueHook = PostRequestToQueue;
        }

        #endregion

        #region Method(s)

        /// <summary>
        /// Checks Cache_Queue for existing entries that are older than 1 hour.
        /// </summary>
        private bool ExpiredCacheEntryExists(int storeId, StoreEventType cacheType)
        {
            // The cutoff is 60 minutes before now. A row created 61 minutes ago counts as expired;
            // one created 59 minutes ago does not.
            const string SQL = @"SELECT COUNT(ID) FROM tbl_Cache_Queue
WHERE StoreId = @storeId AND CacheTypeId = @cacheTypeId
AND CreationDate <= @creationDate";

            bool toReturn;

            using (var cn = new SqlConnection(_dbConnString))
            {
                var cmd = new SqlCommand(SQL) { Connection = cn };

                cmd.Parameters.AddWithValue("@storeId", storeId);
                cmd.Parameters.AddWithValue("@cacheTypeId", cacheType);
                // This uses DateTime.UtcNow directly rather than the UtcNow property, so a faked
                // clock does not move the one-hour window.
                cmd.Parameters.AddWithValue("@creationDate", DateTime.UtcNow.AddMinutes(-60));

                if (cmd.Connection.State != ConnectionState.Open)
                {
                    cmd.Connection.Open();
                }

                using (var dr = cmd.ExecuteReader())
                {
                    dr.Read();

                    // COUNT returns an int in SQL Server, so the cast holds. With no matching rows
                    // it returns 0 and the method gives false.
                    toReturn = (int)dr.GetValue(0) > 0;
                }

            }

            return toReturn;
        }

        /// <summary>
        /// Resets the creation time of the Cache_Queue entries for the given store and cache type.
        /// </summary>
        private void UpdateCacheEntryCreationTime(int storeId, StoreEventType cacheType)
        {
            // Every row for the store and cache type gets the same new time, not just the expired
            // ones.
            const string SQL = @"UPDATE tbl_Cache_Queue SET CreationDate = @creationDate
WHERE StoreId = @storeId AND CacheTypeId = @cacheTypeId";

            using (var cn = new SqlConnection(_dbConnString))
            {
                var cmd = new SqlCommand(SQL) { Connection = cn };

                cmd.Parameters.AddWithValue("@storeId", storeId);
                cmd.Parameters.AddWithValue("@cacheTypeId", cacheType);
                // This also takes the real clock, so the refreshed time can differ from the
                // request time passed to SaveRequestToDb.
                cmd.Parameters.AddWithValue("@creationDate", DateTime.UtcNow);

                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private void SaveRequestToDb(int storeId, StoreEventType cacheType, DateTime dt)
        {
            // When a row is more than an hour old, it is refreshed instead of inserted. A row
            // younger than an hour falls through to the insert, and the duplicate-key error that
            // follows is swallowed here.
            if (ExpiredCacheEntryExists(storeId, cacheType))
            {
                UpdateCacheEntryCreationTime(storeId, cacheType);
            }
            else
            {
                const string SQL = @"INSERT INTO tbl_Cache_Queue
(StoreId, CacheTypeId, CreationDate)
VALUES (@storeId, @cacheTypeId, @creationDate)";

                using (var cn = new SqlConnection(_dbConnString))
                {
                    var cmd = new SqlCommand(SQL) { Connection = cn };

                    cmd.Parameters.AddWithValue("@storeId", storeId);
                    cmd.Parameters.AddWithValue("@cacheTypeId", cacheType);
                    // The insert stores the caller's request time, so it matches the time sent to
                    // the queue message.
                    cmd.Parameters.AddWithValue("@creationDate", dt);

                    cn.Open();
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
                    {
                        // The row for this store and cache type is already there, which is the
                        // end result wanted, so the request still goes on to be recorded and posted.
                    }
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        private void SaveRequestToDbV4(int storeId, UpdatedObject updatedObject, DateTime dt)
        {
            const string SQL = @"INSERT INTO tbl_Cache_Update_Request
(StoreId, UpdatedObject, RequestDateUTC)
VALUES (@storeId, @updatedObject, @creationDate)";

            using (var cn = new SqlConnection(_dbConnString))
            {
                var cmd = new SqlCommand(SQL) { Connection = cn };

                cmd.Parameters.AddWithValue("@storeId", storeId);
                cmd.Parameters.AddWithValue("@updatedObject", updatedObject);
                cmd.Parameters.AddWithValue("@creationDate", dt);

                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        private void PostRequestToQueue(CacheQueue message)
        {
            // The message body is the CacheQueue object as JSON, kept as plain text and not
            // Base64-encoded. A consumer must read it that way.
            var cm = new CloudQueueMessage(JsonConvert.SerializeObject(message), false);

            // Now send it off to the queue to be processed
            var storageAccount = CloudStorageAccount.Parse(_storageConnString);
            var queueClient = storageAccount.CreateCloudQueueClient();
            var queue = queueClient.GetQueueReference(CACHE_QUEUE_NAME);

            // Creating the queue if needed lets the first post to a new storage account succeed,
            // at the cost of an extra round trip on every call.
            queue.CreateIfNotExists();
            queue.AddMessage(cm);
        }

        public void PostCacheUpdateRequest(int storeId, StoreEventType eventType, UpdatedObject updatedObject)
        {
            try
            {
                // One timestamp is shared by both database rows and the queue message, so all
                // three agree.
                var requestDt = UtcNow();

                // Order matters. If a database step throws a duplicate-key error, the later steps,
                // including the queue post, are skipped for this call.
                SaveRequestToDbHook(storeId, eventType, requestDt);
                SaveRequestToDbV4Hook(storeId, updatedObject, requestDt);

                var cm = new CacheQueue
                {
                    StoreId = storeId,
                    CacheTypeId = eventType,
                    CreationDate = requestDt
                };

                PostRequestToQueueHook(cm);
            }
            catch (SqlException ex)
            {
                // Duplicate key row in a unique index, duplicate entry for cache_queue since rows
                // are just storeId+cacheTypeId.  Ignore it since the end result is good.
                if (ex.Number == 2601)
                {
                    return;
                }

                // Violation of UNIQUE KEY constraint, ignore for the sake of doing a blanket upsert
                if (ex.Number == 2627)
                {
                    return;
                }

                // Any other SQL error, or a non-SQL error such as a storage failure, reaches the
                // caller.
                throw;
            }
        }

        #endregion
    }
}

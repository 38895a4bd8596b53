/*
 * Checks CacheService.PostCacheUpdateRequest against a live SQL database and storage queue, whose
 * connection strings come from Settings. Each test uses a random store id, so rows and messages
 * left by other runs or parallel tests do not match its queries. The helpers read the dates stored
 * for that store in the queue table and in the request table. The first test checks that one call
 * writes one row to each table with the same date and posts one matching createcache message. The
 * second checks that a repeat within the hour adds a request row and a message but no queue row.
 * It then checks that a queue row backdated past an hour is updated in place.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Lib_Shared.Cache;
using Xunit;

namespace Lib_Shared.Tests
{
    public class CacheServiceTests
    {
        private static List<DateTime> ReadDates(string sql, int storeId)
        {
            var dates = new List<DateTime>();
            using (var cn = new SqlConnection(Settings.Sql))
            {
                var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@storeId", storeId);
                cn.Open();
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        dates.Add(dr.GetDateTime(0));
                    }
                }
            }
            return dates;
        }

        private static List<DateTime> QueueRows(int storeId) => ReadDates(
            "SELECT CreationDate FROM tbl_Cache_Queue WHERE StoreId = @storeId AND CacheTypeId = 4", storeId);

        private static List<DateTime> RequestRows(int storeId) => ReadDates(
            "SELECT RequestDateUTC FROM tbl_Cache_Update_Request WHERE StoreId = @storeId AND UpdatedObject = 1", storeId);

        [Fact]
        public void PostCacheUpdateRequest_records_both_rows_and_posts_the_message()
        {
            // The tables and queue are shared, and these tests delete nothing, so a random store
            // id is what isolates their rows and messages.
            var storeId = Random.Shared.Next();
            ICacheService service = new CacheService(Settings.Sql, Settings.Storage);

            service.PostCacheUpdateRequest(storeId, StoreEventType.MenuItemChanged, UpdatedObject.Item);

            var created = Assert.Single(QueueRows(storeId));
            // The queue row's CreationDate must equal the request row's RequestDateUTC exactly, so
            // both are written from one timestamp.
            Assert.Equal(created, Assert.Single(RequestRows(storeId)));
            var message = Assert.Single(Settings.PeekMessages("createcache", "StoreId", storeId));
            Assert.Equal(4, (int)message["CacheTypeId"]!);
            // DATETIME keeps 1/300 s.
            Assert.True(((DateTime)message["CreationDate"]! - created).Duration() < TimeSpan.FromMilliseconds(4));
        }

        [Fact]
        public void A_repeat_within_the_hour_keeps_one_queue_row_and_an_expired_entry_is_refreshed()
        {
            var storeId = Random.Shared.Next();
            var service = new CacheService(Settings.Sql, Settings.Storage);
            service.PostCacheUpdateRequest(storeId, StoreEventType.MenuItemChanged, UpdatedObject.Item);

            // The second call comes seconds after the first, well inside the hour.
            service.PostCacheUpdateRequest(storeId, StoreEventType.MenuItemChanged, UpdatedObject.Item);

            Assert.Single(QueueRows(storeId));
            Assert.Equal(2, RequestRows(storeId).Count);
            Assert.Equal(2, Settings.PeekMessages("createcache", "StoreId", storeId).Count);

            // Sixty-one minutes back puts the row just outside the one-hour window; sixty would
            // sit on the boundary.
            var old = DateTime.UtcNow.AddMinutes(-61);
            using (var cn = new SqlConnection(Settings.Sql))
            {
                var cmd = new SqlCommand("UPDATE tbl_Cache_Queue SET CreationDate = @old WHERE StoreId = @storeId", cn);
                cmd.Parameters.AddWithValue("@old", old);
                cmd.Parameters.AddWithValue("@storeId", storeId);
                cn.Open();
                cmd.ExecuteNonQuery();
            }

            service.PostCacheUpdateRequest(storeId, StoreEventType.MenuItemChanged, UpdatedObject.Item);

            // A single row dated after old + 60 minutes, which is within the last minute, shows
            // the existing row was updated rather than a second one inserted.
            Assert.True(Assert.Single(QueueRows(storeId)) > old.AddMinutes(60));
            Assert.Equal(3, RequestRows(storeId).Count);
            Assert.Equal(3, Settings.PeekMessages("createcache", "StoreId", storeId).Count);
        }
    }
}

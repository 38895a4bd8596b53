using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Newtonsoft.Json.Linq;

namespace Lib_Shared.Tests
{
    /// <summary>
    /// The stand-ins' settings that stubs/start exports, and a look at a queue's messages.
    /// </summary>
    internal static class Settings
    {
        public static string Get(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException($"{name} is not set: source stubs/start first");

        public static string Sql => Get("LIB_SHARED_SQL");
        public static string Storage => Get("LIB_SHARED_STORAGE");

        /// <summary>
        /// Peeks, so that tests running side by side do not hide each other's messages.
        /// </summary>
        public static List<JObject> PeekMessages(string queueName, string field, object value)
        {
            var queue = CloudStorageAccount.Parse(Storage).CreateCloudQueueClient().GetQueueReference(queueName);
            return queue.PeekMessages(32).Select(m => JObject.Parse(m.AsString))
                .Where(m => m[field]!.ToString() == value.ToString()).ToList();
        }
    }
}

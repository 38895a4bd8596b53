/*
 * Runs one Lib_Shared job chosen by the command-line arguments and reports the result through the
 * exit code. The code is 0 for success, 1 when the SMS was not queued or the log entry was not
 * sent in time, and 2 for arguments that match no form or fail to parse. Main matches the whole
 * array against fixed-length list patterns, so a missing or extra argument falls through to the
 * usage text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lib_Shared.Cache;
using Lib_Shared.Logger;
using Lib_Shared.SMS;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Lib_Shared.Example
{
    /// <summary>
    /// Runs each of Lib_Shared's jobs once. The settings come from the environment variables that
    /// stubs/start exports.
    /// </summary>
    public static class Program
    {
        private const string USAGE = @"usage: Example cache <storeId> <StoreEventType> <UpdatedObject>
       Example sms <to> <message>
       Example log <LogLevel> <message> <storeId>";

        public static async Task<int> Main(string[] args)
        {
            try
            {
                switch (args)
                {
                    // int.Parse throws FormatException, and Enum.Parse throws ArgumentException
                    // for an unknown name. The filter below catches both, so the program prints
                    // the error and the usage and returns 2.
                    case ["cache", var storeId, var eventType, var updatedObject]:
                        new CacheService(Setting("LIB_SHARED_SQL"), Setting("LIB_SHARED_STORAGE"))
                            .PostCacheUpdateRequest(int.Parse(storeId), Enum.Parse<StoreEventType>(eventType), Enum.Parse<UpdatedObject>(updatedObject));
                        Console.WriteLine("cache update request posted");
                        return 0;
                    case ["sms", var to, var message]:
                        // The brand id is a fresh random Guid and the store id is fixed at 1. A
                        // null id means the queue post failed.
                        var id = await new SMSEnqueuer(Setting("LIB_SHARED_STORAGE")).EnqueueMessageAsync(Guid.NewGuid(), 1, to, message);
                        Console.WriteLine(id == null ? "not queued" : $"queued as {id}");
                        return id == null ? 1 : 0;
                    case ["log", var level, var message, var storeId]:
                        return Log(Enum.Parse<LogLevel>(level), message, int.Parse(storeId));
                }
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                Console.Error.WriteLine(ex.Message);
            }
            Console.Error.WriteLine(USAGE);
            return 2;
        }

        private static int Log(LogLevel level, string message, int storeId)
        {
            // The level is fixed at Information, so a Debug or Trace request from the command line
            // is filtered out.
            var provider = new AzureLALoggerProvider(Options.Create(new AzureLALoggerOptions
            {
                LogLevel = LogLevel.Information,
                TenantId = Setting("LIB_SHARED_LA_TENANT"),
                ClientId = Setting("LIB_SHARED_LA_CLIENT"),
                ClientSecret = Setting("LIB_SHARED_LA_SECRET"),
                LogAnalyticsEndPoint = Setting("LIB_SHARED_LA_ENDPOINT"),
                RuleId = Setting("LIB_SHARED_LA_RULE"),
                StreamName = Setting("LIB_SHARED_LA_STREAM")
            }));
            var logger = (AzureLALogger)provider.CreateLogger("Example");
            logger.Log(level, default, new { StoreID = storeId }, null, (s, e) => message);
            // Polls every 100 ms, at most 900 times, which is 90 s, until the logger's queue has
            // drained.
            for (var waited = 0; logger.QueueSize > 0 && waited < 900; waited++)
            {
                Thread.Sleep(100);
            }
            // The enabled check comes first, so a filtered level prints "not logged", while the
            // exit code below depends on QueueSize alone.
            Console.WriteLine(!logger.IsEnabled(level) ? "below Information: not logged" : logger.QueueSize == 0 ? "sent" : "not sent within 90 s");
            return logger.QueueSize == 0 ? 0 : 1;
        }

        /// <summary>
        /// The InvalidOperationException is not among the types that Main's catch filter takes, so
        /// a missing variable ends the program with that exception.
        /// </summary>
        private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException($"{name} is not set: source stubs/start first");
    }
}

/*
 * Tests the Log Analytics logger in two ways. The first test sends real entries through the
 * configured endpoint and reads them back from the entries file named by LIB_SHARED_LA_ENTRIES.
 * The other tests use FakeUploadLogger, which overrides HttpUpload to fail on demand and to record
 * each batch's messages. Every test waits on background uploads through WaitFor and asserts only
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Lib_Shared.Logger;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;

namespace Lib_Shared.Tests
{
    public class AzureLALoggerTests
    {
        /// <summary>
        /// Polls every 100 ms, at most seconds × 10 times (15 gives about 15 s), and returns
        /// quietly on timeout. The assertions that follow decide the outcome.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition, int seconds)
        {
            for (var waited = 0; !condition() && waited < seconds * 10; waited++)
            {
                await Task.Delay(100);
            }
        }

        [Fact]
        public async Task Entries_at_or_above_the_level_reach_the_ingestion_endpoint()
        {
            var provider = new AzureLALoggerProvider(Options.Create(new AzureLALoggerOptions
            {
                LogLevel = LogLevel.Information,
                TenantId = Settings.Get("LIB_SHARED_LA_TENANT"),
                ClientId = Settings.Get("LIB_SHARED_LA_CLIENT"),
                ClientSecret = Settings.Get("LIB_SHARED_LA_SECRET"),
                LogAnalyticsEndPoint = Settings.Get("LIB_SHARED_LA_ENDPOINT"),
                RuleId = Settings.Get("LIB_SHARED_LA_RULE"),
                StreamName = Settings.Get("LIB_SHARED_LA_STREAM")
            }));
            var logger = provider.CreateLogger("Orders");
            var warning = $"warning {Guid.NewGuid()}";
            var debug = $"debug {Guid.NewGuid()}";
            var state = new { StoreID = 42, Request = "GET /menu", UserID = "user-7" };

            // The Warning entry carries an exception and state columns. The Debug entry is below
            // the Information level and must never be uploaded.
            logger.Log(LogLevel.Warning, new EventId(3), state, new InvalidOperationException("menu missing"), (s, e) => warning);
            logger.Log(LogLevel.Debug, new EventId(4), state, null, (s, e) => debug);

            var file = Settings.Get("LIB_SHARED_LA_ENTRIES");
            string[] lines = Array.Empty<string>();
            // The lambda reassigns lines, so after the wait it holds the file as last read.
            await WaitFor(() => (lines = File.ReadAllLines(file)).Any(l => l.Contains(warning)), 90);
            // Assert.Single also fails if the warning was written twice.
            using var entry = JsonDocument.Parse(Assert.Single(lines, l => l.Contains(warning)));
            var e = entry.RootElement;
            Assert.Equal(42, e.GetProperty("StoreID").GetInt32());
            Assert.Equal("GET /menu", e.GetProperty("Request").GetString());
            Assert.Equal("user-7", e.GetProperty("UserID").GetString());
            Assert.Equal("menu missing", e.GetProperty("ExceptionMessage").GetString());
            // ApplicationName is expected to be the entry assembly's name, which here is the test
            // host's name.
            Assert.Equal(Assembly.GetEntryAssembly()!.GetName().Name, e.GetProperty("ApplicationName").GetString());
            Assert.Equal("Warning", e.GetProperty("Level").GetString());
            Assert.DoesNotContain(lines, l => l.Contains(debug));
        }

        private class FakeUploadLogger : AzureLALogger
        {
            /// <summary>
            /// Volatile, so a value set by the test thread is seen by the thread that uploads. It
            /// starts out failing.
            /// </summary>
            public volatile Exception? Failure = new IOException("upload failed");
            public int Tries;
            /// <summary>
            /// Each inner list is one uploaded batch's Message values, in order. It is locked
            /// because uploads run off the test thread.
            /// </summary>
            public readonly List<List<string>> Sent = new();

            public FakeUploadLogger() : base(new AzureLALoggerProvider(Options.Create(new AzureLALoggerOptions
            {
                TenantId = "tenant", ClientId = "client", ClientSecret = "secret"
            })))
            {
            }

            protected override Task HttpUpload(BinaryData data)
            {
                // Read before Tries counts this try, so a test that waits on Tries and then clears
                // Failure cannot change the outcome of the try it saw.
                var failure = Failure;
                Interlocked.Increment(ref Tries);
                if (failure != null)
                {
                    throw failure;
                }
                lock (Sent)
                {
                    // Parses the batch as a JSON array and keeps only each entry's Message column.
                    Sent.Add(JsonDocument.Parse(data).RootElement.EnumerateArray().Select(e => e.GetProperty("Message").GetString()!).ToList());
                }
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task A_failed_batch_is_counted_once_and_sent_first_in_batches_of_100()
        {
            using var logger = new FakeUploadLogger();
            await Task.Delay(1000); // past the first tick, which finds nothing

            for (var i = 0; i < 150; i++)
            {
                logger.LogWarning("{Number}", i);
            }
            // The test waits for five failed tries, plus a margin for the last one to settle, and
            // then expects the 150 entries each counted once in QueueSize.
            await WaitFor(() => logger.Tries == 5, 15);
            await Task.Delay(500);

            // 100 entries in the poison queue, 50 in the current one.
            Assert.Equal(150, logger.QueueSize);

            // Once failures stop, both queues drain. The test expects exactly two batches: entries
            // 0–99 first, then 100–149, in logging order.
            logger.Failure = null;
            await WaitFor(() => logger.QueueSize == 0, 15);

            Assert.Equal(2, logger.Sent.Count);
            Assert.Equal(Enumerable.Range(0, 100).Select(i => i.ToString()), logger.Sent[0]);
            Assert.Equal(Enumerable.Range(100, 50).Select(i => i.ToString()), logger.Sent[1]);
        }

        [Fact]
        public async Task A_transport_error_with_no_response_is_retried()
        {
            // A RequestFailedException built from a message alone carries no response, which is
            // the transport-error case.
            using var logger = new FakeUploadLogger { Failure = new RequestFailedException("Connection reset") };
            logger.LogWarning("sent on the second try");
            await WaitFor(() => logger.Tries == 1, 15);
            logger.Failure = null;

            await WaitFor(() => logger.QueueSize == 0, 15);

            // Exactly one failed try and one successful try, with the entry uploaded once.
            Assert.Equal(2, logger.Tries);
            Assert.Equal(new[] { "sent on the second try" }, Assert.Single(logger.Sent));
        }
    }
}

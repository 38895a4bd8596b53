/*
 * Buffers log entries in memory and sends them as JSON batches to an Azure Monitor Logs Ingestion
 * endpoint. Log turns each call into an entry, filling known fields from the state object's
 * properties, and Enqueue adds it to the current queue. A timer tick runs FlushEventsAsync, which
 * drains the poison queue first and then the current queue in batches of 100. UploadBatch tries
 * each batch up to five times; a batch that still fails goes to the poison queue, and flushing
 * stops until the next tick.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.Monitor.Ingestion;
using Microsoft.Extensions.Logging;

namespace Lib_Shared.Logger
{
    public class AzureLALogger : ILogger, IDisposable
    {
        private readonly AzureLALoggerProvider _loggerProvider;
        /// <summary>
        /// _poisonQueue holds entries from batches whose upload failed on every attempt, so they
        /// can be sent again on a later tick.
        /// </summary>
        private readonly ConcurrentQueue<AzureLALogEntry> _currentQueue, _poisonQueue;
        private readonly Timer _timer;
        private readonly string _processName;
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        private const int _maxQueuedItems = 10000;
        private const int _batchSize = 100;
        /// <summary>
        /// Set by UploadBatch when a batch finally fails; it ends the FlushQueue loops for the rest
        /// of the tick.
        /// </summary>
        private bool _isError = false;
        /// <summary>
        /// Size of the batch being uploaded, counted in QueueSize because those entries have
        /// already left both queues.
        /// </summary>
        private int _inProgressCount;
        private TokenCredential? _credential;

        public AzureLALogger(AzureLALoggerProvider loggerProvider)
        {
            _loggerProvider = loggerProvider;
            _currentQueue = new ConcurrentQueue<AzureLALogEntry>();
            _poisonQueue = new ConcurrentQueue<AzureLALogEntry>();
            // Due time 0 and period 5000 ms: the first flush runs at once, then every five seconds
            // on a thread-pool thread.
            _timer = new Timer(async x => await FlushEventsAsync(), null, 0, 5000);
            _processName = Assembly.GetEntryAssembly()!.GetName().Name!;
        }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return null;
        }
        ~AzureLALogger()
        {
            // The finalizer passes false, so the timer is disposed only through an explicit
            // Dispose call.
            Dispose(false);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel >= _loggerProvider.Options.LogLevel;
        }
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            // Known fields are looked up by AzureLALogEntry property names, so a state property
            // named UserID fills UserID; absent keys leave the variable null.
            Dictionary<string, string?> customDataDict = GetCustomData(state);
            customDataDict.TryGetValue(nameof(AzureLALogEntry.Request), out var vRequestData);
            customDataDict.TryGetValue(nameof(AzureLALogEntry.StoreID), out var vStoreID);
            customDataDict.TryGetValue(nameof(AzureLALogEntry.Response), out var vResponseData);
            customDataDict.TryGetValue(nameof(AzureLALogEntry.Server), out var vServerIP);
            customDataDict.TryGetValue(nameof(AzureLALogEntry.UserID), out var vUserID);
            customDataDict.TryGetValue(nameof(AzureLALogEntry.Detail), out var vDetail);
            customDataDict.TryGetValue(nameof(AzureLALogEntry.EventName), out var vEventName);
            customDataDict.TryGetValue(nameof(AzureLALogEntry.Location), out var vLocation);
            // Convert.ToInt32 on a null string gives 0, so entries without a StoreID property
            // carry 0.
            var data = new AzureLALogEntry(logLevel)
            {
                EventId = eventId.Id,
                EventName = vEventName,
                Stack = exception != null && !string.IsNullOrWhiteSpace(exception.StackTrace) ? exception.StackTrace : null,
                Message = !string.IsNullOrWhiteSpace(formatter(state, exception)) ? formatter(state, exception) : null,
                ExceptionSource = exception != null && !string.IsNullOrWhiteSpace(exception.Source) ? exception.Source : null,
                ExceptionMessage = exception != null && !string.IsNullOrWhiteSpace(exception.Message) ? exception.Message : null,
                ApplicationName = _processName,
                Request = vRequestData,
                Response = vResponseData,
                Server = vServerIP,
                Detail = vDetail,
                UserID = vUserID,
                Location = vLocation,
                StoreID = Convert.ToInt32(vStoreID)
            };
            Enqueue(data);
        }
        /// <summary>
        /// Reads the public properties of the compile-time type T, not the runtime type, and stores
        /// each value's ToString result; null values stay null.
        /// </summary>
        private Dictionary<string, string?> GetCustomData<T>(T state)
        {
            var result = new Dictionary<string, string?>();
            if (state == null)
            {
                return result;
            }
            try
            {
                var properties = typeof(T).GetProperties();
                foreach (var property in properties)
                {
                    result[property.Name] = property.GetValue(state)?.ToString();
                }
            }
            catch
            {
                // In the event of failing to read the custom values, we will swallow exceptions to not crash this code.
                // We will just lose our extended data in this edge-case scenario.
            }
            return result;
        }
        /// <summary>
        /// The cap counts current, in-flight and poison entries together. With 10,000 held and
        /// poison entries waiting, one poison entry is dropped; with the poison queue empty, the
        /// oldest current entry is dropped instead, and the new entry is then added.
        /// </summary>
        protected virtual void Enqueue(AzureLALogEntry data)
        {
            if (QueueSize >= _maxQueuedItems)
            {
                // we will try remove poison queue first
                var removed = false;
                if (!_poisonQueue.IsEmpty)
                {
                    removed = _poisonQueue.TryDequeue(out _);
                }
                if (!removed)
                {
                    _currentQueue.TryDequeue(out _);
                }
            }
            _currentQueue.Enqueue(data);
        }
        private async Task FlushQueue(ConcurrentQueue<AzureLALogEntry> queue)
        {
            while (!queue.IsEmpty && !_isError)
            {
                var itemCount = 0;
                var events = new List<AzureLALogEntry>();
                // itemCount counts attempts, not successes, so a lost TryDequeue race yields a
                // smaller batch instead of extra looping.
                while (itemCount < _batchSize && !queue.IsEmpty)
                {
                    if (queue.TryDequeue(out var batchItem))
                    {
                        events.Add(batchItem);
                    }
                    itemCount++;
                }
                if (events.Count > 0)
                {
                    await UploadBatch(events).ConfigureAwait(false);
                }
            }
        }
        private async Task FlushEventsAsync()
        {
            // WaitAsync(0) returns false at once while another tick is still flushing, so
            // overlapping ticks are skipped rather than queued.
            if (!await _semaphore.WaitAsync(0).ConfigureAwait(false))
            {
                return;
            }
            // A failure from an earlier tick is forgotten here, giving the poison queue another
            // attempt.
            _isError = false;
            try
            {
                await FlushQueue(_poisonQueue).ConfigureAwait(false);
                await FlushQueue(_currentQueue).ConfigureAwait(false);
            }
            finally
            {
                _semaphore.Release();
            }
        }
        public int QueueSize => _currentQueue.Count + _inProgressCount + _poisonQueue.Count;
        protected virtual async Task UploadBatch(List<AzureLALogEntry> events)
        {
            var tryCnt = 1;
            var maxTries = 5;
            _inProgressCount = events.Count;
            // The batch is serialized to JSON once and the same data is reused for every attempt.
            var data = BinaryData.FromObjectAsJson(events);
            var sendSucceded = false;
            // Up to five attempts. A RequestFailedException waits 2000 ms times the attempt number
            // (2, 4, 6, 8, then 10 seconds) and, on status 401, first builds a new credential; any
            // other exception retries without waiting.
            while (tryCnt <= maxTries)
            {
                try
                {
                    await HttpUpload(data).ConfigureAwait(false);
                    sendSucceded = true;
                }
                catch (RequestFailedException ex)
                {
                    var unauthorized = ex.Status == 401;
                    GetCredential(unauthorized); //renew credential if unauthorized
                    Thread.Sleep(2000 * tryCnt);
                    tryCnt++;
                    continue;
                }
                catch
                {
                    tryCnt++;
                    continue;
                }
                break;
            }

            _inProgressCount = 0;
            if (!sendSucceded)
            {
                // After five failed attempts the batch joins the poison queue, and _isError then
                // ends flushing for this tick.
                events.ForEach(e => _poisonQueue.Enqueue(e));
            }
            _isError = !sendSucceded;
        }

        /// <summary>
        /// Builds a ClientSecretCredential from the provider options on first use or when forced,
        /// and caches it in _credential for later uploads.
        /// </summary>
        private TokenCredential GetCredential(bool forceUpdate = false)
        {
            if (_credential == null || forceUpdate)
            {
                _credential = new ClientSecretCredential(_loggerProvider.Options.TenantId, _loggerProvider.Options.ClientId, _loggerProvider.Options.ClientSecret);
            }
            return _credential;
        }

        /// <summary>
        /// Creates a new LogsIngestionClient on each call and posts the JSON to the rule and stream
        /// named by RuleId and StreamName in the options.
        /// </summary>
        protected virtual async Task HttpUpload(BinaryData data)
        {
            var credential = GetCredential();
            var endpoint = new Uri(_loggerProvider.Options.LogAnalyticsEndPoint);
            var client = new LogsIngestionClient(endpoint, credential);
            await client.UploadAsync(_loggerProvider.Options.RuleId, _loggerProvider.Options.StreamName, RequestContent.Create(data)).ConfigureAwait(false);
        }
    }
}

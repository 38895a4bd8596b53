/*
 * Posts text messages to the storage queue named by SMSConfig.SMS_QUEUE_NAME. The short overload
 * draws a new message id, fills in MessageType.Generic and no custom arguments, then returns that
 * id as a string, or null when the long overload reports failure. The long overload builds an
 * SMSQueue, serializes it with Newtonsoft.Json and posts it. Only a StorageException becomes
 * false; any other exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Newtonsoft.Json;

namespace Lib_Shared.SMS
{
    /// <summary>
    /// Posts outgoing text messages to the SMS storage queue as JSON, for a sender to pick up.
    /// </summary>
    public class SMSEnqueuer : ISMSEnqueuer
    {
        private readonly string _storageConnString;

        public SMSEnqueuer(string storageConnString)
        {
            _storageConnString = storageConnString;
        }

        public async Task<string?> EnqueueMessageAsync(Guid brandId, int storeId, string to, string message,
                    TextMessageType type = TextMessageType.mtSMS, MessageSource source = MessageSource.Undefined, string? info = null)
        {
            // A new id on every call, so two sends of the same text become two distinct queue
            // messages.
            var messageId = Guid.NewGuid();
            var queued = await EnqueueMessageAsync(messageId, brandId, storeId, to, message, MessageType.Generic, null, type, source, info).ConfigureAwait(false);
            // Guid.ToString() gives the hyphenated "D" form.
            return queued ? messageId.ToString() : null;
        }

        public async Task<bool> EnqueueMessageAsync(Guid messageId, Guid brandId, int storeId, string to, string message, MessageType messageType,
                    Dictionary<string, string>? customArgs = null, TextMessageType type = TextMessageType.mtSMS, MessageSource source = MessageSource.Undefined, string? info = null)
        {
            var sms = new SMSQueue
            {
                MessageId = messageId,
                BrandId = brandId,
                StoreId = storeId,
                To = to,
                Message = message,
                MessageType = messageType,
                CustomArgs = customArgs,
                Type = type,
                Source = source,
                Info = info
            };

            // Plain-text JSON, not Base64, as CacheService posts its messages.
            var cm = new CloudQueueMessage(JsonConvert.SerializeObject(sms), false);

            try
            {
                // The connection string is parsed and the client built again on every call;
                // nothing is cached between sends.
                var storageAccount = CloudStorageAccount.Parse(_storageConnString);
                var queue = storageAccount.CreateCloudQueueClient().GetQueueReference(SMSConfig.SMS_QUEUE_NAME);
                // Creating the queue when it is absent lets the first send work on an empty
                // storage account, at the cost of an extra request per call.
                await queue.CreateIfNotExistsAsync().ConfigureAwait(false);
                await queue.AddMessageAsync(cm).ConfigureAwait(false);
                return true;
            }
            catch (StorageException)
            {
                return false;
            }
        }
    }
}

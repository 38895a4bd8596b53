/*
 * Declares the contract for placing text messages on the SMS queue, along with that queue's fixed
 * name and the SMS or MMS choice.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Azure.Identity;
using Azure.Monitor.Ingestion;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;

namespace Lib_Shared.SMS
{
    public interface ISMSEnqueuer
    {
        /// <summary>
        /// Left out, the optional arguments give a plain SMS from an undefined source with no info
        /// text.
        /// </summary>
        Task<string> EnqueueMessageAsync(Guid brandId, int storeId, string to, string message,
                    TextMessageType type = TextMessageType.mtSMS, MessageSource source = MessageSource.Undefined, string info = null);
        Task<bool> EnqueueMessageAsync(Guid messageId, Guid brandId, int storeId, string to, string message, MessageType messageType,
                    Dictionary<string, string> customArgs = null, TextMessageType type = TextMessageType.mtSMS, MessageSource source = MessageSource.Undefined, string info = null);
    }

    public static class SMSConfig
    {
        /// <summary>
        /// Azure Storage queue names allow only lowercase letters, digits and hyphens, 3 to 63
        /// characters long, so any new name must keep that form.
        /// </summary>
        public const string SMS_QUEUE_NAME = "daltatix3-sms";
    }

    public enum TextMessageType
    {
        mtSMS = 0,
        mtMMS = 1
    }
}

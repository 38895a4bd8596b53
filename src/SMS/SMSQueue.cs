using System;
using System.Collections.Generic;

namespace Lib_Shared.SMS
{
    /// <summary>
    /// The message posted to the SMS queue as JSON, one per outgoing text message.
    /// </summary>
    public class SMSQueue
    {
        public Guid MessageId { get; set; }
        public Guid BrandId { get; set; }
        public int StoreId { get; set; }
        public string To { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public MessageType MessageType { get; set; }
        public Dictionary<string, string>? CustomArgs { get; set; }
        public TextMessageType Type { get; set; }
        public MessageSource Source { get; set; }
        public string? Info { get; set; }
    }
}

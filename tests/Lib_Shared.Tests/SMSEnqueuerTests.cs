/*
 * Checks SMSEnqueuer's two EnqueueMessageAsync overloads against a storage queue, reading messages
 * back through Settings.PeekMessages. The full overload takes a caller-chosen message id, returns
 * a bool and is expected to write every argument into the JSON message. The short overload returns
 * the new id, which is used to find its message, and fills in MessageType Generic and Type mtSMS
 * itself. A second test points at a port with no listener and expects false and null rather than
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lib_Shared.SMS;
using Xunit;

namespace Lib_Shared.Tests
{
    public class SMSEnqueuerTests
    {
        [Fact]
        public async Task Both_overloads_put_their_message_on_the_sms_queue()
        {
            ISMSEnqueuer enqueuer = new SMSEnqueuer(Settings.Storage);
            var brandId = Guid.NewGuid();
            var messageId = Guid.NewGuid();

            // The caller-chosen messageId is what lets the test find this message among others on
            // the shared queue.
            var sent = await enqueuer.EnqueueMessageAsync(messageId, brandId, 7, "+15550100", "Your order is ready", MessageType.Campaign,
                new Dictionary<string, string> { ["orderId"] = "1001" }, TextMessageType.mtMMS, MessageSource.OLO, "info");
            // Only brand, store, number and text are passed, so the defaults asserted below come
            // from the overload.
            var newId = await enqueuer.EnqueueMessageAsync(brandId, 8, "+15550101", "Table ready");

            Assert.True(sent);
            var first = Assert.Single(Settings.PeekMessages(SMSConfig.SMS_QUEUE_NAME, "MessageId", messageId));
            Assert.Equal(brandId, (Guid)first["BrandId"]!);
            Assert.Equal(7, (int)first["StoreId"]!);
            Assert.Equal("+15550100", (string?)first["To"]);
            Assert.Equal("Your order is ready", (string?)first["Message"]);
            Assert.Equal((int)MessageType.Campaign, (int)first["MessageType"]!);
            // CustomArgs arrives as a nested JSON object keyed by the dictionary's keys.
            Assert.Equal("1001", (string?)first["CustomArgs"]!["orderId"]);
            Assert.Equal((int)TextMessageType.mtMMS, (int)first["Type"]!);
            Assert.Equal((int)MessageSource.OLO, (int)first["Source"]!);
            Assert.Equal("info", (string?)first["Info"]);

            // A null newId would mean the enqueue failed, so the test relies on the first
            // assertion's path having succeeded.
            var second = Assert.Single(Settings.PeekMessages(SMSConfig.SMS_QUEUE_NAME, "MessageId", newId!));
            Assert.Equal(8, (int)second["StoreId"]!);
            Assert.Equal((int)MessageType.Generic, (int)second["MessageType"]!);
            Assert.Equal((int)TextMessageType.mtSMS, (int)second["Type"]!);
        }

        [Fact]
        public async Task An_unreachable_queue_gives_false_and_null()
        {
            // A queue endpoint on this machine's port 9, where nothing listens.
            var storage = "AccountName=devstoreaccount1;AccountKey=AAAA;QueueEndpoint=http://127.0.0.1:9/devstoreaccount1";
            // Building the enqueuer does not fail here; the unreachable endpoint only shows up
            // when a message is sent.
            ISMSEnqueuer enqueuer = new SMSEnqueuer(storage);

            // Both calls start before either is awaited; the asserts show the failures come back
            // as return values, not thrown exceptions.
            var sent = enqueuer.EnqueueMessageAsync(Guid.NewGuid(), Guid.NewGuid(), 1, "+15550102", "text", MessageType.Generic);
            var newId = enqueuer.EnqueueMessageAsync(Guid.NewGuid(), 1, "+15550102", "text");

            Assert.False(await sent);
            Assert.Null(await newId);
        }
    }
}

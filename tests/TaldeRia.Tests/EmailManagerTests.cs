/*
 * Checks that EmailManager passes a well-formed message to its IEmailProvider exactly once, and
 * throws before sending when the sender is null, an address is malformed or an attachment file is
 * absent. RecordingProvider stands in for real sending by keeping every message it receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ElreTec.Email;
using Xunit;

namespace TaldeRia.Tests
{
    public class EmailManagerTests
    {
        private class RecordingProvider : IEmailProvider
        {
            public List<EmailMessage> Sent = new List<EmailMessage>();
            /// <summary>
            /// The backup subfolder argument is ignored. Only the message is kept, so Sent counts
            /// the messages that got past validation.
            /// </summary>
            public void Send(EmailMessage msg, string backupSubFolder = "") => Sent.Add(msg);
        }

        private static EmailMessage Message(string from, string to)
        {
            var msg = new EmailMessage { Subject = "Objednávka", Body = "<p>Děkujeme</p>" };
            msg.From.Address = from;
            msg.To.Add(new EmailAddress { Address = to });
            return msg;
        }

        [Fact]
        public async Task SendEmail_HandsAValidMessageToTheProvider()
        {
            var provider = new RecordingProvider();
            await new EmailManager(provider).SendEmailAsync(Message("shop@example.cz", "buyer@example.cz"), "backup");
            Assert.Single(provider.Sent);
        }

        [Fact]
        public void SendEmail_RejectsMissingOrBadAddressesAndMissingAttachments()
        {
            var provider = new RecordingProvider();
            var manager = new EmailManager(provider);
            Assert.Throws<ArgumentNullException>(() => manager.SendEmail(Message(null, "buyer@example.cz")));
            Assert.Throws<FormatException>(() => manager.SendEmail(Message("not an address", "buyer@example.cz")));
            Assert.Throws<FormatException>(() => manager.SendEmail(Message("shop@example.cz", "buyer@")));
            var msg = Message("shop@example.cz", "buyer@example.cz");
            // A new GUID name in the temp folder gives a path with no file behind it, so the
            // attachment check must fail.
            msg.Attachments.Add(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf"));
            Assert.Throws<FileNotFoundException>(() => manager.SendEmail(msg));
            // Every rejected call threw before reaching the provider, so nothing was recorded.
            Assert.Empty(provider.Sent);
        }
    }
}

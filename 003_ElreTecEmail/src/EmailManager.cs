/*
 * Checks an email message and hands it to an injected IEmailProvider, which does the delivery.
 * SendEmailAsync runs the same synchronous check-and-send on a thread-pool thread. SendEmail
 * checks that the sender address is set, that at least one recipient exists, the format of the
 * sender and first recipient, and that every attachment path exists on disk. It throws before the
 * provider is called if any check fails, and passes the backup subfolder through unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace ElreTec.Email
{
    public class EmailManager
    {
        private IEmailProvider _messageProvider;

        public EmailManager(IEmailProvider messageProvider)
        {
            _messageProvider = messageProvider;
        }

        public virtual async Task SendEmailAsync(EmailMessage msg, string backupSubFolder = "")
        {
            // ConfigureAwait(false) keeps the continuation off the caller's captured context, and
            // any exception thrown by SendEmail surfaces when the task is awaited.
            await Task.Run(() => SendEmail(msg, backupSubFolder)).ConfigureAwait(false);
        }

        public void SendEmail(EmailMessage msg, string backupSubFolder = "")
        {

            // Check Email data.  Throw exception if elements are missing.
            if (msg.From.Address == null) { throw new ArgumentNullException("Email address FROM can not be null."); }
            if (msg.To == null || msg.To.Count == 0) { throw new ArgumentNullException("Email address TO can not be null."); }
            if (!StringExtension.IsValidEmailAddress(msg.From.Address)) { throw new FormatException($"Email address FROM is not in propper format: {msg.From.Address}"); }
            // Only the first To address is format-checked, so later To entries and all Cc and Bcc
            // entries reach the provider without this check.
            if (!StringExtension.IsValidEmailAddress(msg.To.First().Address)) { throw new FormatException($"Email address TO is not in propper format: {msg.To.First().Address}"); }

            // Check for file attachments.  Throw exception if missing, and send email message.
            List<string> missingFiles = new List<string>();
            // Every missing path is collected before the throw, so one exception lists them all,
            // one per CRLF-separated line.
            msg.Attachments.ForEach(x => { if (!File.Exists(x)) { missingFiles.Add(x); } });
            if (missingFiles.Count > 0) { throw new FileNotFoundException($"File attachment(s) not found: {String.Join("\r\n", missingFiles.ToArray())}"); }

            // All email data appears to be valid.  Send email message.
            _messageProvider.Send(msg, backupSubFolder);
        }
    }


    public class EmailAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    public class EmailMessage
    {
        public EmailAddress From { get; set; }
        public List<EmailAddress> To { get; set; } = new List<EmailAddress>();
        public List<EmailAddress> Bcc { get; set; } = new List<EmailAddress>();
        public List<EmailAddress> Cc { get; set; } = new List<EmailAddress>();
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> Attachments { get; set; } = new List<string>();
        public bool ConfirmDelivery { get; set; } = false;
        public bool ConfirmRead { get; set; } = false;
        /// <summary>
        /// Creating an empty From means a fresh message reaches the From.Address null check instead
        /// of failing on a null From.
        /// </summary>
        public EmailMessage()
        {
            From = new EmailAddress();
            ConfirmDelivery = false;
            ConfirmRead = false;

        }
    }

    public interface IEmailProvider
    {
        void Send(EmailMessage msg, string backupSubFolder = "");
    }

    public enum eEmailingType : byte
    {
        SMTP = 1,
        PickupDirectory = 2,
        SmarterMail = 3,
    }
}

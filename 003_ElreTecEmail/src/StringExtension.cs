using System.Net.Mail;

namespace ElreTec.Email
{
    public static class StringExtension
    {
        /// <summary>
        /// True for a single address of the form local@domain, without a display name.
        /// </summary>
        public static bool IsValidEmailAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;
            return MailAddress.TryCreate(address, out MailAddress parsed) && parsed.Address == address.Trim() && parsed.Host.Contains('.');
        }
    }
}

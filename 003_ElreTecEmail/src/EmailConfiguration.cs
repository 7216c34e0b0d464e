/*
 * Holds the settings for sending email: a delivery type from eEmailingType, one settings group for
 * each delivery kind, the sender identity and an optional backup location. Each group property
 * starts as a new instance, so nested values can be set without null checks.
 */
namespace ElreTec.Email
{
    public class EmailConfig
    {
        public eEmailingType EmailingType { get; set; }
        public SMTPConfiguration SMTP { get; set; } = new SMTPConfiguration();
        public PickupDirectoryConfiguration PickupDirectory { get; set; } = new PickupDirectoryConfiguration();
        public SmarterMailConfiguration SmarterMail { get; set; } = new SmarterMailConfiguration();
        public string EmailFromName { get; set; } = null;
        public string EmailFromAddress { get; set; } = null;
        public bool BackupEmail { get; set; } = false;
        public string BackupPath { get; set; } = null;
    }

    public class SMTPConfiguration
    {
        public string Host { get; set; } = null;
        public int? Port { get; set; } = null;
        public bool UseSSL { get; set; } = false;
        public string Username { get; set; } = null;
        public string Password { get; set; } = null;
        /// <summary>
        /// The initializer has already set Port to null when this body runs, so Port always becomes
        /// 25 here. UseSSL is reset to false, and an object initializer can still override either
        /// value afterwards.
        /// </summary>
        public SMTPConfiguration()
        {
            if (Port == null) Port = 25;
            UseSSL = false;
        }
    }

    public class PickupDirectoryConfiguration
    {
        public string Path { get; set; } = null;
    }

    public class SmarterMailConfiguration
    {
        public string SpoolPath { get; set; } = null;
    }
}

/*
 * Names common port numbers for SMTP, POP3 and IMAP, plain and encrypted.
 */
namespace MailSender
{
    public enum DefaultPorts
    {
        SmtpUnencrypted = 25,
        Pop3Unencrypted = 110,
        ImapUnencryptedAndTls = 143,
        SmtpSsl = 465,
        SmtpTls = 587,
        ImapSsl = 993,
        Pop3Ssl = 995
    }
}

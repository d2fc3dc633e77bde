/*
 * Writes a MailMessage to a file as raw message text, optionally led by an X-Unsent header line.
 * Reflection creates the non-public MailWriter over the open file stream, passes it to the
 * message's non-public Send, then calls the writer's Close, all before the file stream is
 * disposed.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Reflection;
using System.Text;

namespace MailSender
{
    public static class ExtensionMethods
    {
        public static void Save(this MailMessage message, string filename, bool addUnsentHeader = true)
        {
            using (var filestream = File.Open(filename, FileMode.Create))
            {
                // Written before the writer exists, so this line comes ahead of every message
                // header.
                if (addUnsentHeader)
                {
                    var binaryWriter = new BinaryWriter(filestream);
                    binaryWriter.Write(Encoding.UTF8.GetBytes(@"X-Unsent: 1" + Environment.NewLine));
                }

                var assembly = typeof(SmtpClient).Assembly;
                // These are looked up by name; if one is missing, the lookup returns null and the
                // next call throws.
                var mailWriterType = assembly.GetType("System.Net.Mail.MailWriter");
                var mailWriterContructor =
                    mailWriterType.GetConstructor(
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new[] {typeof(Stream)},
                        null);
                var mailWriter = mailWriterContructor.Invoke(new object[] {filestream});

                var sendMethod = typeof(MailMessage).GetMethod(
                    "Send",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                sendMethod.Invoke(
                    message,
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new[] { mailWriter, true, true }
                    , null);

                var closeMethod = mailWriter.GetType().GetMethod(
                    "Close",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                closeMethod.Invoke(mailWriter, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { },
                    null);
            }
        }
    }
}

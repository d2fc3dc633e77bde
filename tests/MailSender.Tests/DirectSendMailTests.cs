/*
 * xUnit tests that drive MailSender's SMTP path against an SmtpSink on the loopback interface and
 * inspect the recorded envelope and message text. They cover header versus envelope recipients,
 * the encoded subject, byte and file attachments with their temporary files, and a server
 * configuration supplied by a function. They also cover the error results for a missing sender, an
 * unwritable attachment, an unconfigured server, a closed port and invalid input to the adders.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using MailSender.Model;
using Xunit;

namespace MailSender.Tests
{
    public class DirectSendMailTests
    {
        [Fact]
        public void SendsMailWithRecipientsAndAttachmentsThroughSmtpServer()
        {
            using ( var sink = new SmtpSink() )
            {
                var file = Path.GetTempFileName();
                File.WriteAllText( file, "file content" );
                var sender = new MailSender( "127.0.0.1", sink.Port, new NetworkCredential( "user", "secret" ) );
                sender.SetFrom( "absender@example.org", "Absender Name" );
                // The byte attachment is written to the temp folder under its given name; the
                // checks at the end expect that file to exist after sending and to be gone after
                // Dispose.
                sender.AddAttachment( Encoding.UTF8.GetBytes( "bytes content" ), "smtp-bytes.txt" );
                sender.AddAttachment( file, "smtp-file.txt" );

                var result = sender.DirectSendMail( "Grüße", "Hallo Welt", new List<string> { "to1@example.org", "to2@example.org" },
                    new List<string> { "cc@example.org" }, new List<string> { "bcc@example.org" } );

                Assert.Equal( MailActionStatus.Success, result.Status );
                // Sending must not leave a global certificate validation callback set on
                // ServicePointManager.
                Assert.Null( ServicePointManager.ServerCertificateValidationCallback );
                var mail = Assert.Single( sink.Mails );
                Assert.Equal( "<absender@example.org>", mail.From );
                // The envelope lists To, then Cc, then Bcc, each in angle brackets because the
                // sink stores the raw RCPT TO value.
                Assert.Equal( new[] { "<to1@example.org>", "<to2@example.org>", "<cc@example.org>", "<bcc@example.org>" }, mail.Recipients );
                Assert.Contains( "From: \"Absender Name\" <absender@example.org>", mail.Data );
                Assert.Contains( "To: to1@example.org, to2@example.org", mail.Data );
                Assert.Contains( "Cc: cc@example.org", mail.Data );
                // Bcc must reach the server only through the envelope, not through the headers or
                // body.
                Assert.DoesNotContain( "bcc@example.org", mail.Data );
                // Lowercased so the check accepts either casing of the header name and charset;
                // the non-ASCII subject must go out as a UTF-8 encoded word.
                Assert.Contains( "subject: =?utf-8?", mail.Data.ToLowerInvariant() );
                Assert.Contains( "name=smtp-bytes.txt", mail.Data );
                Assert.Contains( "name=smtp-file.txt", mail.Data );

                // This send passes no arguments, so it relies on what the sender kept from the
                // first call, and it must now carry an HTML part.
                sender.BodyHtml = "<b>Hallo</b>";
                Assert.Equal( MailActionStatus.Success, sender.DirectSendMail().Status );
                Assert.Contains( "text/html", sink.Mails[1].Data );

                // The byte attachment leaves a file named after it until Dispose. The file
                // attachment keeps its own path, so no copy under its display name is expected.
                var written = Path.Combine( Path.GetTempPath(), "smtp-bytes.txt" );
                Assert.True( File.Exists( written ) );
                sender.Dispose();
                Assert.False( File.Exists( written ) );
                Assert.False( File.Exists( Path.Combine( Path.GetTempPath(), "smtp-file.txt" ) ) );
                // The source file from GetTempFileName is not removed by the sender, so the test
                // deletes it.
                File.Delete( file );
            }
        }

        [Fact]
        public void DirectSendMailReportsMissingSenderServerAndConnectionErrors()
        {
            using ( var sink = new SmtpSink() )
            {
                var noSender = new MailSender( "127.0.0.1", sink.Port, new NetworkCredential() );
                noSender.AddTo( "to@example.org" );
                // SetFrom was never called, so the send fails with the sender message and no mail
                // reaches the sink.
                var result = noSender.DirectSendMail();
                Assert.Equal( MailActionStatus.Error, result.Status );
                Assert.Equal( "'Sender' can't be empty", result.Exception.Message );
                Assert.Empty( sink.Mails );

                var unwritable = new MailSender( "127.0.0.1", sink.Port, new NetworkCredential() );
                unwritable.SetFrom( "absender@example.org" );
                // The name contains a folder that doesn't exist, so writing the bytes fails during
                // the send with DirectoryNotFoundException and nothing is delivered.
                unwritable.AddAttachment( new byte[] { 1 }, "missing-folder/data.txt" );
                result = unwritable.DirectSendMail( "Betreff", "Hallo", new List<string> { "to@example.org" } );
                Assert.IsType<DirectoryNotFoundException>( result.Exception );
                Assert.Empty( sink.Mails );

                MailSenderServer server = null;
                // The lambda captures a variable that is assigned afterwards, so this send
                // succeeds only if the factory is read at send time, not at construction.
                var fromFunction = new MailSender( () => server );
                fromFunction.AddTo( "to@example.org" );
                fromFunction.Body = "Hallo";
                server = new MailSenderServer { Server = "127.0.0.1", Port = sink.Port, SenderAddress = "absender@example.org" };
#pragma warning disable 618
                // Username and Password are obsolete members, hence the suppressed warning 618;
                // they stay null when only server, port and sender address are set.
                Assert.Null( server.Username );
                Assert.Null( server.Password );
#pragma warning restore 618
                Assert.Equal( MailActionStatus.Success, fromFunction.DirectSendMail().Status );
                Assert.Single( sink.Mails );

                // A factory that returns null yields an Error result rather than a thrown
                // exception.
                result = new MailSender( () => null ).DirectSendMail();
                Assert.Equal( MailActionStatus.Error, result.Status );
                Assert.Equal( "MailSenderServer nicht konfiguriert", result.Exception.Message );
            }

            // Binding port 0 and stopping again yields a port that was just free, so the
            // connection is refused and the result carries an SmtpException.
            var listener = new TcpListener( IPAddress.Loopback, 0 );
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var unreachable = new MailSender( "127.0.0.1", closedPort, new NetworkCredential() );
            unreachable.SetFrom( "absender@example.org" );
            unreachable.AddTo( "to@example.org" );
            var error = unreachable.DirectSendMail();
            Assert.Equal( MailActionStatus.Error, error.Status );
            Assert.IsType<SmtpException>( error.Exception );
        }

        [Fact]
        public void AddersRejectInvalidInput()
        {
            var sender = new MailSender();
            // Registering twice.txt here makes the last entry below a repeated attachment name.
            Assert.Equal( MailActionStatus.Success, sender.AddAttachment( new byte[] { 1 }, "twice.txt" ).Status );
            // Each entry is invalid in one way: an empty or blank value, an address without a
            // local part or domain, null data, an empty name, a file that doesn't exist, or a
            // repeated name.
            var results = new[]
            {
                sender.AddTo( "" ), sender.AddTo( "kein Empfänger" ),
                sender.AddCc( " " ), sender.AddCc( "cc@" ),
                sender.AddBcc( null, null ), sender.AddBcc( "@example.org", null ),
                sender.SetFrom( "" ),
                sender.AddAttachment( (byte[])null, "data.txt" ),
                sender.AddAttachment( new byte[] { 1 }, "" ),
                sender.AddAttachment( Path.Combine( Path.GetTempPath(), "missing-attachment.txt" ) ),
                sender.AddAttachment( new byte[] { 2 }, "twice.txt" )
            };
            Assert.All( results, result => Assert.Equal( MailActionStatus.Error, result.Status ) );
        }
    }
}

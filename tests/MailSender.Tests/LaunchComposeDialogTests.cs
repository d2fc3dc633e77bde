/*
 * xUnit tests for LaunchComposeDialog by MAPI and by mailto URI. LaunchMapi sets the MAPI32_OUT
 * environment variable to a file, launches the dialog and returns that file's text, which the
 * tests expect to describe the message handed to MAPI. The mailto test places an executable named
 * after the expected URI in a scratch current directory and waits for it to run. The tests expect
 * recipient lists to be cleared after a successful launch unless asked otherwise, and kept after a
 * failed one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace MailSender.Tests
{
    /// <summary>
    /// Environment variables and the current directory are process-wide, so tests in this
    /// collection must not run in parallel.
    /// </summary>
    [CollectionDefinition( "Process state", DisableParallelization = true )]
    public class ProcessStateCollection
    {
    }

    [Collection( "Process state" )]
    public class LaunchComposeDialogTests
    {
        private static MailSender ComposeMail()
        {
            var sender = new MailSender();
            sender.AddTo( "to1@example.org" );
            sender.AddTo( "to2@example.org" );
            sender.AddCc( "cc@example.org" );
            sender.AddBcc( "bcc@example.org", null );
            sender.Subject = "Grüße aus Berlin";
            sender.Body = "Hallo Welt";
            return sender;
        }

        private static string LaunchMapi(MailSender sender, string output, bool clearRecipientLists = true)
        {
            // The variable is cleared again in the finally block so a failed assertion doesn't
            // carry the setting into other tests.
            Environment.SetEnvironmentVariable( "MAPI32_OUT", output );
            try
            {
                var result = sender.LaunchComposeDialog( clearRecipientLists: clearRecipientLists );
                Assert.True( result.Status == MailActionStatus.Success, result.Exception?.ToString() );
                return File.ReadAllText( output );
            }
            finally
            {
                Environment.SetEnvironmentVariable( "MAPI32_OUT", null );
            }
        }

        [Fact]
        public void MapiShowsRecipientsSubjectBodyAndAttachment()
        {
            var output = Path.GetTempFileName();
            using ( var sender = ComposeMail() )
            {
                sender.AddAttachment( Encoding.UTF8.GetBytes( "mapi content" ), "mapi-bytes.txt" );

                // Passing false for clearRecipientLists keeps the recipients for the next launch.
                var shown = LaunchMapi( sender, output, clearRecipientLists: false );
                // Recipients must appear in To, Cc, Bcc order, one per line, before the subject.
                Assert.Contains( "To: to1@example.org\nTo: to2@example.org\nCc: cc@example.org\nBcc: bcc@example.org\nSubject: Grüße aus Berlin\n", shown );
                // "mapi content" is 12 bytes in UTF-8, and the attachment must be handed over as a
                // file in the temp folder under its given name.
                Assert.Contains( "Attachment: " + Path.Combine( Path.GetTempPath(), "mapi-bytes.txt" ) + " (12 bytes)\n", shown );
                Assert.EndsWith( "\nHallo Welt\n", shown );

                // The default clears the lists only after this launch, so this launch still shows
                // the recipients and the next one shows none.
                Assert.Contains( "To: to1@example.org", LaunchMapi( sender, output ) );
                Assert.DoesNotContain( "@example.org", LaunchMapi( sender, output ) );
            }
            File.Delete( output );
        }

        [Fact]
        public void MapiErrorCodeGivesErrorAndKeepsRecipients()
        {
            var sender = ComposeMail();
            // The output file's folder doesn't exist, so the launch must report a failure whose
            // message includes code 2.
            Environment.SetEnvironmentVariable( "MAPI32_OUT", Path.Combine( Path.GetTempPath(), "missing-folder", "out.txt" ) );
            var result = sender.LaunchComposeDialog();
            Environment.SetEnvironmentVariable( "MAPI32_OUT", null );

            Assert.Equal( MailActionStatus.Error, result.Status );
            Assert.Contains( "error code 2", result.Exception.Message );
            var output = Path.GetTempFileName();
            // The failed launch must not have cleared the recipients.
            Assert.Contains( "To: to1@example.org", LaunchMapi( sender, output ) );
            File.Delete( output );
        }

        [Fact]
        public void MailtoStartsTheUriOnce()
        {
            var folder = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
            Directory.CreateDirectory( folder );
            var marker = Path.Combine( folder, "started" );
            // The file name is the exact mailto URI the sender should start: To addresses joined
            // by semicolons, CC and BCC as parameters, subject and body percent-encoded, and a
            // trailing ampersand.
            var script = Path.Combine( folder, "mailto:to1@example.org;to2@example.org?CC=cc@example.org&BCC=bcc@example.org&Subject=Gr%C3%BC%C3%9Fe%20aus%20Berlin&Body=Hallo%20Welt&" );
            File.WriteAllText( script, "#!/bin/sh\ntouch '" + marker + "'\n" );
            // The file is made executable so that starting the URI from this current directory
            // runs the script, which creates the marker file.
            Process.Start( "chmod", "+x '" + script + "'" ).WaitForExit();
            var sender = ComposeMail();
            var previousFolder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                var result = sender.LaunchComposeDialog( LaunchMailClientMethod.Mailto );
                Assert.True( result.Status == MailActionStatus.Success, result.Exception?.ToString() );
                // Polls up to 50 times at 100 ms, about five seconds, because the started process
                // runs asynchronously.
                for ( var i = 0; i < 50 && !File.Exists( marker ); i++ )
                {
                    Thread.Sleep( 100 );
                }
                Assert.True( File.Exists( marker ) );

                // The successful launch cleared the recipients, so a second launch fails for lack
                // of a recipient.
                result = sender.LaunchComposeDialog( LaunchMailClientMethod.Mailto );
                Assert.Equal( MailActionStatus.Error, result.Status );
                Assert.Equal( "Es wird mindestens ein Empfänger benötigt", result.Exception.Message );

                sender = ComposeMail();
                // A byte attachment whose name points into a folder that doesn't exist makes the
                // mailto launch fail as well.
                sender.AddAttachment( new byte[] { 1 }, "missing-folder/data.txt" );
                Assert.IsType<DirectoryNotFoundException>( sender.LaunchComposeDialog( LaunchMailClientMethod.Mailto ).Exception );
            }
            finally
            {
                // The old directory is restored before the folder is deleted, because the folder
                // is still the current directory.
                Environment.CurrentDirectory = previousFolder;
                Directory.Delete( folder, true );
            }
        }
    }
}

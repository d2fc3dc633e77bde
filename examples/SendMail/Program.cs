/*
 * Command-line example that either sends one mail through an SMTP server or opens the mail
 * client's compose window, depending on the first argument, and prints the resulting status. It
 * checks the argument count first and adds the optional attachment before anything else. The exit
 * code is 1 for usage errors and Error results.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MailSender;

namespace SendMail
{
    /// <summary>
    /// Tries the library: sends a mail through an SMTP server or opens the mail client's compose window
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // SMTP needs all seven fixed arguments, so "smtp" with fewer arguments falls through
            // to the usage text below.
            var smtp = args.Length >= 7 && args[0] == "smtp";
            if ( !smtp && !(args.Length >= 4 && (args[0] == "mapi" || args[0] == "mailto")) )
            {
                Console.Error.WriteLine( "SendMail smtp SERVER PORT FROM TO SUBJECT BODY [ATTACHMENT]" );
                Console.Error.WriteLine( "SendMail mapi|mailto TO SUBJECT BODY [ATTACHMENT]" );
                return 1;
            }

            // Index of the TO argument; the optional attachment is three places later, at 7 for
            // smtp and 4 for mapi or mailto. For example, "mapi a b c file" has five arguments and
            // attaches args[4].
            var to = smtp ? 4 : 1;
            using ( var sender = smtp ? new MailSender.MailSender( args[1], int.Parse( args[2] ), new NetworkCredential() ) : new MailSender.MailSender() )
            {
                // A failed attachment leaves an Error result, which skips sending and is printed
                // below.
                var result = args.Length > to + 3 ? sender.AddAttachment( args[to + 3] ) : new MailActionResult( MailActionStatus.Success );
                if ( result.Status == MailActionStatus.Success )
                {
                    if ( smtp )
                    {
                        sender.SetFrom( args[3] );
                        result = sender.DirectSendMail( args[5], args[6], new List<string> { args[4] } );
                    }
                    else
                    {
                        sender.AddTo( args[1] );
                        sender.Subject = args[2];
                        sender.Body = args[3];
                        result = sender.LaunchComposeDialog( args[0] == "mapi" ? LaunchMailClientMethod.Mapi : LaunchMailClientMethod.Mailto );
                    }
                }

                Console.WriteLine( result.Status );
                // Any status other than Error ends with exit code 0.
                if ( result.Status == MailActionStatus.Error )
                {
                    Console.WriteLine( result.Exception.Message );
                    return 1;
                }
                return 0;
            }
        }
    }
}

/*
 * Minimal SMTP server for tests. A background task accepts one connection at a time on a loopback
 * port chosen by the system, answers each command with a fixed reply, and records the MAIL FROM
 * value, the RCPT TO values and the text of each DATA section. Tests read snapshots through Mails
 * while the server thread adds to the same list, and Dispose stops the listener, which ends the
 * accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MailSender.Tests
{
    /// <summary>
    /// A small SMTP server on 127.0.0.1 that records each mail it receives
    /// </summary>
    public sealed class SmtpSink : IDisposable
    {
        public sealed class Mail
        {
            public string From;
            public readonly List<string> Recipients = new List<string>();
            public string Data;
        }

        private readonly TcpListener _listener = new TcpListener( IPAddress.Loopback, 0 );
        private readonly List<Mail> _mails = new List<Mail>();

        public SmtpSink()
        {
            _listener.Start();
            Task.Run( Serve );
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public List<Mail> Mails
        {
            // Returns a copy taken under the lock, so callers can enumerate it while Serve keeps
            // adding mails.
            get { lock ( _mails ) return new List<Mail>( _mails ); }
        }

        private void Serve()
        {
            try
            {
                while ( true )
                {
                    using ( var client = _listener.AcceptTcpClient() )
                    using ( var stream = client.GetStream() )
                    {
                        // AutoFlush sends each reply at once, and NewLine gives the CRLF line
                        // ending that SMTP uses.
                        Converse( new StreamReader( stream, Encoding.ASCII ), new StreamWriter( stream, Encoding.ASCII ) { NewLine = "\r\n", AutoFlush = true } );
                    }
                }
            }
            catch ( Exception )
            {
                // the listener was stopped
            }
        }

        private void Converse(StreamReader reader, StreamWriter writer)
        {
            writer.WriteLine( "220 sink ready" );
            var mail = new Mail();
            string line;
            while ( (line = reader.ReadLine()) != null )
            {
                // Only the command match ignores case; values are cut from the original line after
                // the 10 characters of "MAIL FROM:" or the 8 of "RCPT TO:".
                var command = line.ToUpperInvariant();
                if ( command.StartsWith( "MAIL FROM:" ) )
                {
                    mail.From = line.Substring( 10 ).Trim();
                }
                else if ( command.StartsWith( "RCPT TO:" ) )
                {
                    mail.Recipients.Add( line.Substring( 8 ).Trim() );
                }
                else if ( command == "DATA" )
                {
                    writer.WriteLine( "354 end with ." );
                    var data = new StringBuilder();
                    // Collects lines until a lone dot or the end of the stream, then stores the
                    // mail and starts a fresh one for the next transaction on the same connection.
                    while ( (line = reader.ReadLine()) != null && line != "." )
                    {
                        data.AppendLine( line );
                    }
                    mail.Data = data.ToString();
                    lock ( _mails ) _mails.Add( mail );
                    mail = new Mail();
                }
                else if ( command == "QUIT" )
                {
                    writer.WriteLine( "221 bye" );
                    return;
                }
                // Every command except QUIT, including EHLO, unknown commands and the end of DATA,
                // gets 250.
                writer.WriteLine( "250 ok" );
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}

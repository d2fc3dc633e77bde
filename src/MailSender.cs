using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MailSender.Model;

namespace MailSender
{
    /// <summary>
    /// Email sender
    /// </summary>
    public class MailSender : IDisposable
    {
        /// <summary>
        /// Consulted only by DirectSendMail, and only while MailSenderServer is null; afterwards
        /// the resolved server is kept.
        /// </summary>
        private readonly Func<MailSenderServer> _mailSenderServerFunc;
        private readonly List<MailAddress> _recipientsTo = new List<MailAddress>();
        private readonly List<MailAddress> _recipientsCc = new List<MailAddress>();
        private readonly List<MailAddress> _recipientsBcc = new List<MailAddress>();
        private readonly Dictionary<string, byte[]> _attachments = new Dictionary<string, byte[]>();
        /// <summary>
        /// Temp files from the latest BuildAttachments call, deleted by Dispose. Each call replaces
        /// the list, so only the latest set is deleted.
        /// </summary>
        private List<string> _attachmentPaths;

        /// <summary>
        /// Mail subject
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// Mail body, unformatted
        /// </summary>
        public string Body { get; set; }
        /// <summary>
        /// Mail html body, can contain html formatted strings
        /// </summary>
        public string BodyHtml { get; set; }

        /// <summary>
        /// FQDN or IP address of the server
        /// </summary>
        public string Server
        {
            // MailSenderServer can be null after the Func constructor or SetServer(null), so the
            // getters tolerate it.
            get => MailSenderServer?.Server;
            set
            {
                // Setting any connection property creates a server object on demand. After the
                // Func constructor this means the delegate is never used.
                if ( MailSenderServer == null )
                {
                    MailSenderServer = new MailSenderServer();
                }
                MailSenderServer.Server = value;
            }
        }

        /// <summary>
        /// Port of the server for mail sending
        /// </summary>
        public int Port
        {
            // Reports 0 when no server is configured.
            get => MailSenderServer?.Port ?? 0;
            set
            {
                if ( MailSenderServer == null )
                {
                    MailSenderServer = new MailSenderServer();
                }
                MailSenderServer.Port = value;
            }
        }

        /// <summary>
        /// Use ssl connection
        /// </summary>
        public bool UseSsl
        {
            get => MailSenderServer != null && MailSenderServer.Ssl;
            set
            {
                if ( MailSenderServer == null )
                {
                    MailSenderServer = new MailSenderServer();
                }
                MailSenderServer.Ssl = value;
            }
        }

        /// <summary>
        /// Mailsender server instance 
        /// </summary>
        public MailSenderServer MailSenderServer { get; set; }

        /// <summary>
        /// Creates a new instance of the email sender
        /// </summary>
        /// <param name="server">Mail server address</param>
        /// <param name="port">Mail server port</param>
        /// <param name="user">username for smtp server login</param>
        /// <param name="password">user password for smtp server login</param>
        [Obsolete( "Constructor is deprecated, please use MailSender(string server, int port, NetworkCredential credentials)" )]
        public MailSender(string server, int port, string user, string password) : this()
        {
            MailSenderServer = new MailSenderServer();
            // Credentials are stored only when both parts are non-blank; otherwise the client
            // connects without authentication.
            if( !string.IsNullOrWhiteSpace( user ) && !string.IsNullOrWhiteSpace(password) )
            {
                MailSenderServer.Credentials = new NetworkCredential( user, password );
            }
            MailSenderServer.Server = server;
            MailSenderServer.Port = port;
        }
        /// <summary>
        /// Creates a new instance of the email sender
        /// </summary>
        /// <param name="server">Mail server address</param>
        /// <param name="port">Mail server port</param>
        /// <param name="credentials">Credentials for smtp server login</param>
        public MailSender(string server, int port, NetworkCredential credentials) : this()
        {
            MailSenderServer = new MailSenderServer();
            // credentials must not be null; a null argument throws NullReferenceException here.
            if( !string.IsNullOrWhiteSpace( credentials.UserName ) && !string.IsNullOrWhiteSpace( credentials.Password ) )
            {
                MailSenderServer.Credentials = credentials;
            }
            MailSenderServer.Server = server;
            MailSenderServer.Port = port;
        }

        public MailSender(MailSenderServer mailSenderServer) : this()
        {
            MailSenderServer = mailSenderServer;
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, so MailSenderServer stays null until
        /// DirectSendMail resolves it through the delegate, and _attachmentPaths stays null.
        /// </summary>
        public MailSender(Func<MailSenderServer> getMailSenderServer)
        {
            _mailSenderServerFunc = getMailSenderServer;
        }

        /// <summary>
        /// Creates instance of email sender
        /// </summary>
        public MailSender()
        {
            MailSenderServer = new MailSenderServer();
            _attachmentPaths = new List<string>();
        }

        /// <summary>
        /// Launches a mail compose dialog with given recipients, subject, body and attachments
        /// </summary>
        /// <param name="method">Enum w/ initiate methods</param>
        /// <param name="clearRecipientLists">Optional, clears recipients in list (cc, bcc, to) - forwarding option of MailClient to performe action just once</param>
        public MailActionResult LaunchComposeDialog(LaunchMailClientMethod method = LaunchMailClientMethod.Mapi, bool clearRecipientLists = true)
        {
            switch (method)
            {
                case LaunchMailClientMethod.Mapi:
                    return LaunchComposeDialogMapi( clearRecipientLists );
                case LaunchMailClientMethod.Mailto:
                    return LaunchComposeDialogMailto( clearRecipientLists );
                // Reached only for values outside the enum, such as an integer cast to
                // LaunchMailClientMethod.
                default:
                    return new MailActionResult( MailActionStatus.Error, new Exception( "Keine Methode ausgewählt. Diese Nachricht sollte niemals zurückgegeben werden" ) );
            }
        }

        private MailActionResult LaunchComposeDialogMailto(bool clearRecipientLists = true)
        {
            // The mailto path needs a To address because the URI is built around it; the MAPI path
            // has no such check.
            if ( _recipientsTo.Count == 0 )
            {
                return new MailActionResult( MailActionStatus.Error,
                    new Exception("Es wird mindestens ein Empfänger benötigt" ) );
            }

            var uriString = "mailto:";

            var toString = string.Join( ";", _recipientsTo.Select(x => x.Address));
            uriString += toString + "?";
            
            var ccString = string.Join( ";", _recipientsCc.Select( x => x.Address ) );
            if ( !string.IsNullOrWhiteSpace( ccString ) )
            {
                uriString += $"CC={ccString}" + "&";
            }

            var bccString = string.Join( ";", _recipientsBcc.Select( x => x.Address ) );
            if ( !string.IsNullOrWhiteSpace( bccString ) )
            {
                uriString += "BCC=" + bccString + "&";
            }

            // Subject and body are percent-encoded, e.g. "Hi there" becomes "Hi%20there".
            if ( !string.IsNullOrWhiteSpace( Subject ) )
            {
                var encodedSubject = Uri.EscapeDataString(Subject);
                uriString += "Subject=" + encodedSubject + "&";
            }
                

            // Only the plain Body is used here; BodyHtml never reaches the mailto URI.
            if ( !string.IsNullOrWhiteSpace( Body ) )
            {
                var encodedBody = Uri.EscapeDataString( Body );
                uriString += "Body=" + encodedBody + "&";
            }
                

            try
            {
                // Attachments become temp-file paths, sent under both parameter names. The files
                // stay on disk until Dispose deletes them.
                if ( _attachments.Count > 0 )
                {
                    var attachmentList = BuildAttachments();
                    var attachmentString = string.Join(";", attachmentList);
                    if (!string.IsNullOrWhiteSpace(attachmentString))
                    {
                        uriString += "Attach=" + attachmentString + "&";
                        uriString += "Attachment=" + attachmentString;
                    }
                }

                // Any failure to start the handler is returned as an Error result, and the
                // recipient lists are left intact.
                Process.Start(uriString);


                // Only recipients are cleared. Subject, body and attachments stay set for the next
                // call.
                if ( clearRecipientLists )
                {
                    _recipientsTo.Clear();
                    _recipientsCc.Clear();
                    _recipientsBcc.Clear();
                }
            }
            catch (Exception ex)
            {
                return new MailActionResult( MailActionStatus.Error, ex);
            }

            return new MailActionResult( MailActionStatus.Success );
        }
        /// <summary>
        /// Launches a mail compose dialog with given recipients, subject, body and attachments
        /// </summary> 
        /// <param name="clearRecipientLists">Optional, clears recipients in list (cc, bcc, to) - forwarding option of MailClient to performe action just once</param>
        private MailActionResult LaunchComposeDialogMapi(bool clearRecipientLists = true)
        {
            try
            {
                var mapi = new MAPI();
                foreach (var recipient in _recipientsTo)
                {
                    mapi.AddRecipientTo(recipient.Address);
                }
                foreach (var recipient in _recipientsCc)
                {
                    mapi.AddRecipientCC(recipient.Address);
                }
                foreach (var recipient in _recipientsBcc)
                {
                    mapi.AddRecipientBCC(recipient.Address);
                }

                // Attachments are written to the temp folder first, so the client receives file
                // paths. Dispose removes them later.
                var attachments = BuildAttachments();
                foreach (var fileName in attachments)
                {
                    mapi.AddAttachment(fileName);
                }

                mapi.SendMailPopup(Subject, Body);
                
                // Recipients are cleared only after the popup call returned without throwing.
                if ( clearRecipientLists )
                {
                    _recipientsTo.Clear();
                    _recipientsCc.Clear();
                    _recipientsBcc.Clear();
                }
            }
            catch (Exception ex)
            {
                return new MailActionResult( MailActionStatus.Error, ex);
            }
            return new MailActionResult( MailActionStatus.Success );
        }

        /// <summary>
        /// Directly sends a mail with given recipients, subject, body and attachments
        /// </summary> 
        /// <param name="subject">Email subject</param>
        /// <param name="body">Email unformatted body</param>
        /// <param name="recipients">List of recipients</param>
        /// <param name="recipientsCc">OPTIONAL - List of cc recipients
        /// Note: adds to list in MailSender instance</param>
        /// <param name="recipientsBcc">OPTIONAL - List of bcc recipients
        /// Note: adds to list in MailSender instance</param>
        /// <param name="isBodyHtml">Determines if body is provided as html or plain text</param>
        public MailActionResult DirectSendMail(string subject, string body, List<string> recipients, List<string> recipientsCc = null,
            List<string> recipientsBcc = null, bool isBodyHtml = false)
        {
            // Recipients are appended to the instance lists, not replaced, so repeated calls
            // accumulate them. An invalid address throws FormatException out of this method
            // instead of returning an Error result.
            Subject = subject;
            //Determines if this is a plain - text or HTML mail.
            if (isBodyHtml)
            {
                BodyHtml = body;
            }
            else
            {
                Body = body;
                BodyHtml = null;
            }
            
            if ( recipients != null )
            {
                foreach ( var recipient in recipients )
                {
                    _recipientsTo.Add( new MailAddress( recipient ) );
                }
            }
            if ( recipientsCc != null )
            {
                foreach ( var recipient in recipientsCc )
                {
                    _recipientsCc.Add( new MailAddress( recipient ) );
                }
            }
            if ( recipientsBcc != null  )
            {
                foreach ( var recipient in recipientsBcc )
                {
                    _recipientsBcc.Add( new MailAddress( recipient ) );
                }
            }

            return DirectSendMail();
        }

        /// <summary>
        /// Sends message through server with preconfigured prams, in this instance of mail sender
        /// </summary> 
        public MailActionResult DirectSendMail()
        {
            try
            {
                // Resolves the server lazily through the delegate; if the delegate is absent or
                // returns null, an Error result is returned.
                if ( MailSenderServer == null )
                {
                    MailSenderServer = _mailSenderServerFunc?.Invoke();
                }

                if( MailSenderServer == null )
                {
                    return new MailActionResult( MailActionStatus.Error, new Exception( "MailSenderServer nicht konfiguriert" ) );
                }

                var mail = new MailMessage();

                //Sender
                if (string.IsNullOrWhiteSpace(MailSenderServer?.SenderAddress))
                {
                    return new MailActionResult(MailActionStatus.Error,
                        new Exception("'Sender' can't be empty"));
                }
                
                try
                {
                    // The rethrown FormatException includes the offending address. The outer catch
                    // turns it into an Error result.
                    mail.From = new MailAddress(MailSenderServer.SenderAddress, MailSenderServer.SenderName);
                }
                catch (FormatException)
                {
                    throw new FormatException("The specified string is not in the form required for an e-mail address: \"" + MailSenderServer.SenderAddress + "\"");

                }

                mail.Subject = Subject;
                
                // UTF-8 keeps non-ASCII characters in subject and body intact.
                mail.BodyEncoding = Encoding.UTF8;
                mail.SubjectEncoding = Encoding.UTF8;    
                //Determines if this is a plain - text or HTML mail.
                if (!string.IsNullOrWhiteSpace(BodyHtml))
                {
                    mail.Body = BodyHtml;
                    mail.IsBodyHtml = true;
                }
                else
                {
                    mail.Body = Body;
                }

                //Recipients
                foreach ( var recipient in _recipientsTo )
                {
                    mail.To.Add( recipient );
                }
                foreach ( var recipient in _recipientsCc)
                {
                    mail.CC.Add( recipient );
                }
                foreach ( var recipient in _recipientsBcc )
                {
                    mail.Bcc.Add( recipient );
                }

                // Build Attachments
                var attachments = BuildAttachments();
                foreach (var fileName in attachments)
                {
                    // Each Attachment opens its temp file. The files stay locked until
                    // mail.Attachments is disposed below.
                    mail.Attachments.Add(new Attachment(fileName));
                }
                
                // Releases the attachment files, so that they can be written again and deleted
                using (mail.Attachments)
                using (var smtp = new SmtpClient( MailSenderServer.Server, MailSenderServer.Port ))
                {
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Without this the client would send the process's default credentials. With
                    // Credentials left null, no authentication is sent.
                    smtp.UseDefaultCredentials = false;
                    smtp.EnableSsl = MailSenderServer.Ssl;
                    if( MailSenderServer?.Credentials != null)
                    {
                        smtp.Credentials = MailSenderServer.Credentials;
                    }

                    // NOTE: Custom server certificate validation delegate
                    // for deal with self signed certificate error
                    // (System.Net.Mail.SmtpException:Adresse des Remotezertifikats ist ungültig gemäß der Validierungsprozedur.),
                    // for this send only: the process's own delegate is put back afterwards
                    var certificateValidation = ServicePointManager.ServerCertificateValidationCallback;
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;

                    try
                    {
                        smtp.Send( mail );
                    }
                    finally
                    {
                        ServicePointManager.ServerCertificateValidationCallback = certificateValidation;
                    }
                    smtp.Dispose();
                }
                
                return new MailActionResult( MailActionStatus.Success );
            }
            catch (Exception ex)
            {
                return new MailActionResult( MailActionStatus.Error, ex);
            }
        }

        /// <summary>
        /// Replaces the whole server configuration. Passing null makes the next DirectSendMail
        /// consult the delegate again.
        /// </summary>
        public void SetServer(MailSenderServer server)
        {
            MailSenderServer = server;
        }

        #region Adders
        /// <summary>
        /// Sets a sender of the mail
        /// </summary> 
        /// <param name="mailAddress">Sender e-mail address</param>
        /// <param name="displayName">Sender display name - Optional</param>
        public MailActionResult SetFrom(string mailAddress, string displayName = null)
        {
            // Sender data lives on MailSenderServer. If none exists yet, the resulting exception
            // is reported as "Could not set sender".
            if ( string.IsNullOrWhiteSpace( mailAddress ) )
            {
                return new MailActionResult( MailActionStatus.Error,
                    new Exception("Mailaddress cannot be empty"));
            }
            try
            {
                MailSenderServer.SenderAddress = mailAddress;
                MailSenderServer.SenderName = displayName;
            }
            catch (Exception)
            {
                return new MailActionResult( MailActionStatus.Error,
                    new Exception("Could not set sender"));
            }
            return new MailActionResult( MailActionStatus.Success );
        }

        /// <summary>
        /// Adds recipient to the To field
        /// </summary> 
        /// <param name="mailAddress">recipient email</param>
        /// <param name="displayName">OPTIONAL - displayname of recipient</param>
        public MailActionResult AddTo(string mailAddress, string displayName = null)
        {
           return AddMailToList( mailAddress, displayName, _recipientsTo );  
        }

        /// <summary>
        /// Adds recipient to the Cc field
        /// </summary> 
        /// <param name="mailAddress">recipient email</param>
        /// <param name="displayName">OPTIONAL - displayname of recipient</param>
        public MailActionResult AddCc(string mailAddress, string displayName = null)
        {
            return AddMailToList( mailAddress, displayName, _recipientsCc );
        }

        /// <summary>
        /// Adds recipient to the Bcc field
        /// </summary> 
        /// <param name="mailAddress">recipient email</param>
        /// <param name="displayName">recipient name</param>
        public MailActionResult AddBcc(string mailAddress, string displayName)
        {
            return AddMailToList(mailAddress, displayName, _recipientsBcc);
        }

        /// <summary>
        /// Adds fileContent to attachments
        /// </summary>
        /// <param name="fileData">Content to be added as attachment</param>
        /// <param name="fileName">Filename incl. extension</param>
        public MailActionResult AddAttachment(byte[] fileData, string fileName)
        {
            if ( string.IsNullOrWhiteSpace( fileName ) )
            {
                return new MailActionResult( MailActionStatus.Error,
                    new Exception("FileName is empty"));
            }
            if( fileData == null )
            {
                return new MailActionResult( MailActionStatus.Error,
                    new Exception("FileData is empty"));
            }
            try
            {
                // Attachments are keyed by file name. A duplicate name makes Dictionary.Add throw,
                // which is returned as an Error while the first entry is kept.
                _attachments.Add( fileName, fileData );
            }
            catch (Exception e)
            {
                return new MailActionResult( MailActionStatus.Error, e);
            }

            return new MailActionResult( MailActionStatus.Success );
        }

        /// <summary>
        /// Adds file to attachments
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="overrideFileName">OPTIONAL -> If added, overrides original filename with given filetitle</param>
        public MailActionResult AddAttachment(string filePath, string overrideFileName = null)
        {
            // An empty path passes this check but fails File.Exists, yielding a
            // FileNotFoundException result.
            if ( filePath == null )
            {
                return new MailActionResult( MailActionStatus.Error,
                    new Exception("No file specified"));
            }
            if ( !File.Exists( filePath ) )
            {
                return new MailActionResult( MailActionStatus.Error, new FileNotFoundException());
            }

            try
            {
                // The file is read into memory now, so later changes to it do not affect the mail.
                // The override name only changes the attachment name.
                var fileName = new FileInfo(filePath).Name;
                if ( !string.IsNullOrWhiteSpace( overrideFileName ) )
                {
                    fileName = overrideFileName;
                }
                var fileBytes = File.ReadAllBytes( filePath );
                _attachments.Add( fileName, fileBytes );
            }
            catch (Exception ex)
            {
                return new MailActionResult( MailActionStatus.Error, ex );
            }

            return new MailActionResult( MailActionStatus.Success );
        }

        /// <summary>
        /// Adds mailAddresses to a specified list
        /// </summary> 
        /// <param name="mailAddressString">recipient email</param>
        /// <param name="displayName">OPTIONAL - recipient name</param>
        /// <param name="list">reference to the list the address should be added to</param>
        private MailActionResult AddMailToList(string mailAddressString, string displayName, List<MailAddress> list)
        {
            if(string.IsNullOrWhiteSpace(mailAddressString))
            {
                return new MailActionResult( MailActionStatus.Error, new Exception("MailAddress empty"));
            }

            try
            {
                // MailAddress throws FormatException for a malformed address, which is returned as
                // an Error result.
                var mailAddress = new MailAddress( mailAddressString, displayName );

                // Lists do not deduplicate; the same address can be added more than once.
                list.Add( mailAddress );
                if(!list.Contains( mailAddress ) )
                {
                    return new MailActionResult( MailActionStatus.Error, new Exception("MailAddress could not be added"));
                }
            }
            catch (Exception ex)
            {
                return new MailActionResult( MailActionStatus.Error, ex);
            }

            return new MailActionResult( MailActionStatus.Success );
        }
        #endregion

        /// <summary>
        /// Writes each attachment to the temp folder under its key, e.g. "report.pdf" becomes
        /// "&lt;temp&gt;\report.pdf". An existing file with that name is overwritten, and separate
        /// calls reuse the same paths.
        /// </summary>
        private List<string> BuildAttachments()
        {
            var attachmentPaths = new List<string>();

            var tempPath = Path.GetTempPath();

            foreach (var fileAttachment in _attachments)
            {
                try
                {

                    var path = Path.Combine(tempPath, fileAttachment.Key );

                    File.WriteAllBytes(path, fileAttachment.Value);
                    attachmentPaths.Add( path );
                }
                catch (Exception)
                {
                    // Records the files written so far before rethrowing, so Dispose still deletes
                    // them.
                    _attachmentPaths = attachmentPaths;
                    throw;
                }

            }

            _attachmentPaths = attachmentPaths;
            return attachmentPaths;
        }

        /// <summary>
        /// Deletes only the temp files from the latest BuildAttachments call. File.Delete does
        /// nothing when a file is already gone.
        /// </summary>
        public void Dispose()
        {
            if (_attachmentPaths == null) return;
            foreach (var attachmentPath in _attachmentPaths)
            {
                File.Delete(attachmentPath);
            }
        }
    }
}

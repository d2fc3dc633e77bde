using System.Net;

namespace MailSender.Model
{
    /// <summary>
    /// Connection, sender and login settings used to build the SmtpClient. A null Credentials means
    /// no authentication.
    /// </summary>
    public class MailSenderServer
    {
        /// <summary>
        /// Crdentials object for authentication against the SMTP server
        /// </summary>
	    public NetworkCredential Credentials { get; set; }

		/// <summary>
		/// Gets or sets the Address of the SMTP server. Can be FQDN or IP address.
		/// </summary>
		public string Server { get; set; }
		/// <summary>
		/// Gets or sets the port to be used on the SMTP server.
		/// </summary>
		public int Port { get; set; }
		/// <summary>
		/// Gets or sets the sender name.
		/// </summary>
		public string SenderName { get; set; }
	    /// <summary>
	    /// Gets or sets the sender address.
	    /// </summary>
	    public string SenderAddress { get; set; }
	    /// <summary>
		/// Gets or sets a value whether or not to use SSL when connecting.
		/// </summary>
		public bool Ssl { get; set; }

        private string _username;
        /// <summary>
        ///  Username to be used for connecting to the SMTP server.
        /// </summary>
        [System.Obsolete ( "Property is deprecated, please use Property Credentials instead." )]
        public string Username
        {
            // Credentials take precedence; the stored username is returned only while Credentials
            // is null.
            get => Credentials?.UserName ?? _username;
            set
            {
                _username = value;
                // Credentials are rebuilt only once both parts are non-blank, in either setting
                // order. Doing so replaces any Credentials assigned directly.
                if( !string.IsNullOrWhiteSpace( _username ) && !string.IsNullOrWhiteSpace( _password ) )
                {
                    Credentials = new NetworkCredential( _username, _password );
                }
            }
        }
        private string _password;
        /// <summary>
        ///  Password to be used for connecting to the SMTP server.
        /// </summary>
        [System.Obsolete ( "Property is deprecated, please use Property Credentials instead." )]
        public string Password
        {
            // Credentials take precedence; the stored password is returned only while Credentials
            // is null.
            get => Credentials?.Password ?? _password;
            set
            {
                _password = value;
                if( !string.IsNullOrWhiteSpace( _username ) && !string.IsNullOrWhiteSpace( _password ) )
                {
                    Credentials = new NetworkCredential( _username, _password );
                }
            }
        }
	}
}

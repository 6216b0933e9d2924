/*
 * Listener address and port for the SMTP server, read from the MailiasSmtpServer configuration
 * section or passed in directly. The address must be dotted IPv4 text, which is parsed by hand
 * into four bytes; anything else throws ArgumentException.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;

namespace Mailias.UI.Web
{
    public class SMTPServerSettings
    {
        #region Private Vars

        private IPAddress _ipAddress;

        #endregion

        #region Public Properties

        /// <summary>
        /// Untyped, and set only by the three-argument constructor.
        /// </summary>
        public object DocumentStore { get; set; }

        public int Port { get; set; }

        public IPAddress IpAddress
        {
            get { return _ipAddress; }
            private set { _ipAddress = value; }
        }

        #endregion

        public SMTPServerSettings()
        {
            
            var smtpConfiguration = (NameValueCollection) ConfigurationManager.GetSection("MailiasSmtpServer");
            var address = smtpConfiguration["address"].ToString();
            var portValue = smtpConfiguration["port"].ToString();
            int portNumber;
            // A non-numeric port falls back to 8025; a numeric value is kept as is, with no range
            // check.
            if (!int.TryParse(portValue, out portNumber))
                portNumber = 8025;
            _ipAddress = this.ConvertStringToIPAddress(address);
            this.Port = portNumber;
        }

        public SMTPServerSettings(string address, int port)
        {
            _ipAddress = this.ConvertStringToIPAddress(address);
            this.Port = port;
        }

        public SMTPServerSettings(string address, int port, object documentStore)
        {
            _ipAddress = this.ConvertStringToIPAddress(address);
            this.Port = port;
            this.DocumentStore = documentStore;
        }

        #region Private Methods

        private IPAddress ConvertStringToIPAddress(string address)
        {
            //Documentation is not clear on accepted ways to convert from string to ipAddress (e.g. 10.35.124.111), so do it manually before resorting to the deprecated gethostaddress.
            var octetArray = address.Split('.');
            // Any count other than four is rejected: "10.0.1" has three parts, and "localhost" has
            // one.
            if (octetArray.Length != 4)
            {
                throw new ArgumentException(string.Format("The address - {0} - does not have enough octets.", address));
            }

            byte[] octetByteArray = new byte[4]; //4 Octets to an IPv4 address.
            byte octet;

            bool success = true;
            int i = 0;
            // Stops after the first part that is not a number from 0 to 255, leaving i one past
            // that part.
            for (i = 0; i < 4 && success != false; i++)
            {
                if (!byte.TryParse(octetArray[i], out octet))
                {
                    success = false;
                }
                else
                {
                    octetByteArray[i] = octet;
                }
            }

            if (success && i >= 4)
            {
                return new IPAddress(octetByteArray);
            }

            throw new ArgumentException(string.Format("Unable to convert octet {0} ({1})", i, octetArray[i - 1]));


        }

        #endregion
    }
}

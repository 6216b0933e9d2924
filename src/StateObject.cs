using System.Net.Sockets;
using System.Text;

using Raven.Client;

namespace Mailias.UI.Web
{
    /// <summary>
    /// Holds per-connection state for one SMTP conversation.
    /// </summary>
    public class StateObject
    {

        // Size of receive buffer.
        public const int BufferSize = 1024;



        // Client socket.
        public Socket workSocket;

        // Received data string.
        public StringBuilder sb = new StringBuilder();

        ////The SMTP Part data
        public enum ConversationSteps
        {
            /// <summary>
            /// The values follow SMTP command order: greeting, sender, recipient, data, end of
            /// data, quit.
            /// </summary>
            HELO,
            MAILFrom,
            RCPTTo,
            DATA,
            EoD,
            QUIT,
        }

        public ConversationSteps NextStepInConversation;

        // This buffer changes with every receive operation

        public byte[] buffer = new byte[BufferSize];

        public string ServerName { get; set; }

        public object DocumentStore { get; set; }

        public Message MailMessage { get; set; }

        public bool ExpectEoD { get; set; }

        public bool CouldBeHeader { get; set; }


        public StateObject()
        {
            // Each connection starts with a fresh message with empty headers and CreatedOn set to
            // now.
            this.MailMessage = new Message();
        }
    }
}

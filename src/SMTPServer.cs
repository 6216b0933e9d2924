using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using AddressFamily = System.Net.Sockets.AddressFamily;

namespace Mailias.UI.Web
{
    public class SMTPServer
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This is static, so all listeners in the process share the one event.
        /// </summary>
        public static ManualResetEvent allDone = new ManualResetEvent(false);


        /// <summary>
        /// Start the SMTPServer and wait for connections. Code is from http://msdn.microsoft.com/en-us/library/system.net.sockets.socket.acceptasync.aspx
        /// </summary>
        /// <param name="settings"></param>
        public static void StartListening(SMTPServerSettings settings)
        {
            var ipAddress = settings.IpAddress;
            var port = settings.Port;

            var ipEndPoint = new IPEndPoint(ipAddress, port);
            // The socket is IPv4 only, so an IPv6 address makes Bind throw and end up in the log
            // below.
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.Bind(ipEndPoint);
                // Up to 100 connections can queue waiting to be accepted.
                listener.Listen(100);

                while (true)
                {
                    // Reset before each BeginAccept and wait until AcceptCallback sets the event,
                    // so at most one accept is pending at a time. The loop only ends through an
                    // exception.
                    allDone.Reset();

                    logger.Trace("Waiting for a connection...");
                    listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);

                    allDone.WaitOne();
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "The SMTP server could not listen on {0}", ipEndPoint);
            }

        }

        /// <summary>
        /// Method called on accepting a connection to the SMTP port.
        /// </summary>
        /// <param name="ar"></param>
        public static void AcceptCallback(IAsyncResult ar)
        {
            // Signal the main thread to continue.  
            allDone.Set();


            var listener = (Socket)ar.AsyncState;

            var handler = listener.EndAccept(ar);
            var state = new StateObject();
            state.workSocket = handler;
            state.ServerName = "mailias.server";



            // The greeting is sent synchronously before the first read, with the time in UTC.
            Send(handler, string.Format("220 {0} ESMTP Mailias 1.0.0; {1}\r\n", state.ServerName, DateTime.Now.ToUniversalTime()));
            state.NextStepInConversation = StateObject.ConversationSteps.HELO;

            handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(BeginConversationCallback), state);




        }


        /// <summary>
        /// Method called to response to the SMTP Conversation with a mail client. At each step in the conversation the NextStepInConversation
        /// status is checked and the next step receives the conversation handling.
        /// </summary>
        /// <param name="ar"></param>
        public static void BeginConversationCallback(IAsyncResult ar)
        {



            String content = String.Empty;
            var state = (StateObject)ar.AsyncState;
            var handler = state.workSocket;
            var bytesRead =0;
            try
            {
               bytesRead = handler.EndReceive(ar);

            }
            catch (SocketException)
            {
                // bytesRead stays 0: the socket is shut down below.
            }
            

            if (bytesRead > 0)
            {
                // ASCII decoding turns any byte above 127 into '?'.
                state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));
                content = state.sb.ToString();
                // This is checked against the whole accumulated text at any step. The QUIT case
                // only decides whether to send a 500, and the close happens below.
                var isQuit = content.StartsWith("quit\r\n", StringComparison.OrdinalIgnoreCase);


                // A command is dispatched only once the accumulated text ends in CRLF. Partial
                // lines keep accumulating across receives.
                if (content.EndsWith("\r\n"))
                {
                    
                    switch (state.NextStepInConversation)
                    {

                        case StateObject.ConversationSteps.HELO:
                            HandleSMTPHELO(handler, state, content);
                            break;
                        case StateObject.ConversationSteps.MAILFrom:
                            HandleSMTPFrom(state, handler, content);
                            break;
                        case StateObject.ConversationSteps.RCPTTo:
                            HandleSMTPRcptTo(state, handler, content);
                            break;
                        case StateObject.ConversationSteps.DATA:
                            HandleSMTPData(handler, state, content);
                            break;
                        case StateObject.ConversationSteps.EoD:
                            HandleSMTPEoD(state, handler, content);
                            break;
                        case StateObject.ConversationSteps.QUIT:
                            if (!isQuit)
                                Send(handler, "500 Syntax Error, command unrecognized - Expecting: QUIT\r\n");
                            break;
                    }


                    // Clear StringBuilder for next message
                    if(state.NextStepInConversation != StateObject.ConversationSteps.EoD)
                        state.sb = new StringBuilder();
                }

                // The 221 reply goes out and the socket closes without another receive being
                // posted.
                if (isQuit)
                {
                    Send(handler, "221 goodbye\r\n");
                    ShutdownCallback(ar);
                    return;
                }
                // Not all data received. Get more.  
                handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                    new AsyncCallback(BeginConversationCallback), state);
            }
            else
            {
                // Zero bytes means the peer closed the connection or the receive failed.
                ShutdownCallback(ar);
            }
        }


        /// <summary>
        /// Workout the delimiter between the header and body of the mail and parse them into the state.MailMessage, 
        /// when a successfull header and body is identified the mail server sends the response '250 Message Sent'.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="handler"></param>
        /// <param name="content"></param>
        private static void HandleSMTPEoD(StateObject state, Socket handler, string content)
        {
            string[] headerAndBody;
            if (content.Length >= 5)
            {
                // If content doesn't end with signal for end of body, return and read the rest of the message.
                if (!content.EndsWith("\r\n.\r\n"))
                    return;

                // The first empty line separates the headers from the body. Later empty lines stay
                // in the body, and every body line gets its CRLF back. For example,
                // "...last\r\n.\r\n" splits into "last", "." and "", which gives a body ending
                // "last\r\n.\r\n\r\n". The cut below then leaves a body ending at "last".
                headerAndBody = content.Split(new[] { "\r\n" }, StringSplitOptions.None);
                var readingHeader = true;
                var headers = new List<string>();
                var bodySB = new StringBuilder();
                foreach (string line in headerAndBody)
                {
                    if (readingHeader && line.Length == 0)
                    {
                        readingHeader = false;
                        continue;
                    }
                    if(readingHeader)
                        headers.Add(line);
                    else
                        bodySB.Append(line).Append("\r\n");
                }
                state.MailMessage.Headers.AddRange(headers);
                state.MailMessage.Body = bodySB.ToString();

                // Strip out the end of body marker.
                var endOfBody = state.MailMessage.Body.LastIndexOf("\r\n.\r\n");
                // There is no terminator to cut when no empty line was found, because then every
                // line went to the headers and the body is empty.
                if (endOfBody >= 0)
                    state.MailMessage.Body = state.MailMessage.Body.Substring(0, endOfBody);

                // Only QUIT is accepted after a message, so a second message on the same
                // connection gets a 500.
                state.NextStepInConversation = StateObject.ConversationSteps.QUIT;

                var opts = new ParallelOptions();

                // Gives 8 processors 6 and 4 processors 2. Three or fewer get 1, which runs the
                // two actions one after the other. Anything above 2 changes nothing, since there
                // are only two actions.
                opts.MaxDegreeOfParallelism = Environment.ProcessorCount > 3 ? Environment.ProcessorCount - 2 : 1;
                // Saving and forwarding run in the background, so the 250 reply below never waits
                // for them and cannot report their failures.
                Task.Factory.StartNew(() =>
                                          {
                                              Parallel.Invoke(
                                                  opts, () => SaveMessage(state.MailMessage),
                                                  () => SendMessageToSubscribedRecipient(state.MailMessage)

                                                  );
                                          }
                    );

                Send(handler, "250 Message Sent\r\n");

            }

        }




        /// <summary>
        /// If message is a valid 'DATA' segment for a SMTP conversation handle it.
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="state"></param>
        /// <param name="content"></param>
        private static void HandleSMTPData(Socket handler, StateObject state, string content)
        {
            // This is a case-insensitive prefix match, and the rest of the line is ignored.
            if (content.Length > 4)
            {
                var possibleDataCmd = (content.Substring(0, 4).ToLower());

                if (possibleDataCmd == "data")
                {
                    Send(handler, "354 enter mail, end with line containing only \".\"\r\n");
                    state.NextStepInConversation = StateObject.ConversationSteps.EoD;
                    // Clearing here is what keeps the DATA line out of the message text, because
                    // the usual clear after dispatch is skipped once the step is EoD.
                    state.sb = new StringBuilder();
                }
            }
            if (state.NextStepInConversation == StateObject.ConversationSteps.DATA)
            {
                Send(handler, "500 Syntax Error, command unrecognized - Expecting: RCPT to:\r\n");
            }
        }

        /// <summary>
        /// If message is a valid 'RCPT TO:' segment for a SMTP conversation handle it.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="handler"></param>
        /// <param name="content"></param>
        private static void HandleSMTPRcptTo(StateObject state, Socket handler, string content)
        {
            if (content.Length > 8)
            {
                var possibleRcptTo = (content.Substring(0, 8).ToLower());

                if (possibleRcptTo == "rcpt to:")
                {
                    // The text after the colon is kept as sent, angle brackets included: "RCPT
                    // TO:<a@b>\r\n" gives "<a@b>". Only one recipient is taken, because a second
                    // RCPT arrives at the DATA step.
                    state.MailMessage.To = content.Substring(8).Trim();
                    state.NextStepInConversation = StateObject.ConversationSteps.DATA;
                    Send(handler, string.Format("250 recipient ok\r\n"));
                }
            }
            if (state.NextStepInConversation == StateObject.ConversationSteps.RCPTTo)
            {
                Send(handler,
                     "500 Syntax Error, command unrecognized - Expecting: RCPT to:\r\n");
            }
        }

        /// <summary>
        /// If message is a valid 'MAIL From:' segment for a SMTP conversation handle it.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="handler"></param>
        /// <param name="content"></param>
        private static void HandleSMTPFrom(StateObject state, Socket handler, string content)
        {
            if (content.Length > 10)
            {
                var possibleMailFrom = (content.Substring(0, 10).ToLower());

                if (possibleMailFrom == "mail from:")
                {
                    // The text after the colon is kept as sent, trimmed of whitespace and the
                    // CRLF.
                    state.MailMessage.From = content.Substring(10).Trim();
                    state.NextStepInConversation = StateObject.ConversationSteps.RCPTTo;
                    Send(handler, String.Format("250 2.1.0 {0}... Sender ok\r\n", state.MailMessage.From));
                }
            }

            if (state.NextStepInConversation == StateObject.ConversationSteps.MAILFrom)
            {
                Send(handler,
                     "500 Syntax Error, command unrecognized - Expecting: MAIL From:\r\n");
            }
        }

        /// <summary>
        /// If message is a valid 'HELO' segment for a SMTP conversation handle it.
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="state"></param>
        /// <param name="content"></param>
        private static void HandleSMTPHELO(Socket handler, StateObject state, string content)
        {
            if (content.Length > 4)
            {
                var possibleCommand = (content.Substring(0, 4).ToLower());

                // This is a prefix match only, so "EHLO" gets the 500 below.
                if (possibleCommand == "helo")
                {
                    Send(handler, String.Format("250 {0} Hello {1}\r\n", state.ServerName, handler.RemoteEndPoint));
                    state.NextStepInConversation = StateObject.ConversationSteps.MAILFrom;
                }
            }

            // The step is still unchanged only when the command was not accepted.
            if (state.NextStepInConversation == StateObject.ConversationSteps.HELO)
            {
                Send(handler,
                     "500 Syntax Error, command unrecognized - Expecting: HELO\r\n");
            }
        }

        /// <summary>
        /// Send the string data to the connected client.
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="data"></param>
        private static void Send(Socket handler, String data)
        {
            // Convert the string data to byte data using ASCII encoding.  
            byte[] byteData = Encoding.ASCII.GetBytes(data);

            handler.Send(byteData);
        }

        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.  
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                handler.EndSend(ar);

            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// AsyncState must be a StateObject, which both callers pass. Errors are swallowed so that
        /// closing a socket that is already down stays silent.
        /// </summary>
        private static void ShutdownCallback(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;

                handler.Shutdown(SocketShutdown.Both);
                handler.Close();

            }
            catch (Exception)
            {
            }
        }


        private static void ConsoleWrite(Socket handle, string message)
        {
        }


        public static void SaveMessage(Message message)
        {

            var store = MailiasDocumentStore.Instance;
            using (var session = store.OpenSession())
            {
                // A preset CreatedOn is kept, and only the default value is replaced.
                if(message.CreatedOn == DateTime.MinValue)
                    message.CreatedOn = DateTime.Now;

                // Soft line breaks are removed first and "=3D" is decoded last, so a decoded "="
                // never joins the next characters into a new escape: "=3D0A" becomes the literal
                // text "=0A", not a line feed. Only these three escapes are decoded and any others
                // stay as they are.
                message.Body = message.Body.Replace("=\r\n", "");
                message.Body = message.Body.Replace("=0A", "\n");
                message.Body = message.Body.Replace("=0D", "\r");
                message.Body = message.Body.Replace("=3D", "=");

                session.Store(message);
                session.SaveChanges();
            }
        }


        public static void SendMessageToSubscribedRecipient(Message message)
        {
            Thread.Sleep(2000); //Just waiting to simulate 'confirmation email'

            using (var session = MailiasDocumentStore.Instance.OpenSession())
            {
                // Subscriptions match on the exact stored To string, angle brackets included.
                var subscribers =
                    session.Query<Subscription>().Where(s => s.To == message.To);

                subscribers.AsParallel().ForAll(subscription =>
                                                {
                                                    // A parameterless SmtpClient takes its host and
                                                    // credentials from the application's mail settings
                                                    // configuration.
                                                    using (var client = new SmtpClient())
                                                    {
                                                        client.Send(new MailMessage(message.From, subscription.RealEmailAddress,
                                                                                    message.GetSubject(), message.Body));
                                                    }
                                                }
                    );
            }

        }




    }


}

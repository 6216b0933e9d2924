/*
 * End-to-end tests that drive a running Mailias site through Site over HTTP and SmtpConversation
 * over SMTP. They cover the home, about and settings pages, the SMTP dialogue, the message list,
 * decoded bodies, deletion, subscriptions and forwarding. Most tests make unique addresses and
 * subjects with Site.NewName, so they find their own rows among mail left by earlier tests and
 * runs. Site.Deliver returns only once the list shows the new subject, so a test can use the
 * returned id at once.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Mailias.Tests
{
    public class SiteTests
    {
        // SendMessageToSubscribedRecipient looks for subscribers 2 s after a mail arrives: a test that
        // subscribes after that sends no copy, which would change another test's message count.
        private static void LetForwardingPass()
        {
            Thread.Sleep(2500);
        }

        private static HttpResponseMessage PostSubscription(string toAddress, string emailAddress)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["ToAddress"] = toAddress,
                ["EmailAddress"] = emailAddress
            });
            // Site.Web does not follow redirects, so callers see the 302 itself and check it as
            // the sign the subscription was accepted.
            return Site.Web.PostAsync("/Messages/Subscribe", form).Result;
        }

        [Fact]
        public void HomePageShowsWelcomeServerAndCount()
        {
            // Both routes must render the same home page.
            foreach (var path in new[] { "/", "/Home/Index" })
            {
                var page = Site.Get(path);
                Assert.Contains("Welcome to Mailias", page);
                Assert.Contains("Host name: 127.0.0.1", page);
                Assert.Matches(@"Server name: \S+", page);
                Assert.Matches(@"Messages: \d+", page);
            }
        }

        [Fact]
        public void ReceivedMailIsAnsweredStepByStepAndCounted()
        {
            // The count is read before sending; after the wait, the exact check below fails if any
            // other mail, such as a forwarded copy, arrived meanwhile.
            var before = Site.MessageCount();
            using (var smtp = new SmtpConversation())
            {
                Assert.StartsWith("220 ", smtp.Greeting);
                Assert.StartsWith("250 ", smtp.Say("HELO tests"));
                Assert.StartsWith("250 ", smtp.Say("MAIL FROM:<tests@example.com>"));
                Assert.StartsWith("250 ", smtp.Say("RCPT TO:<count@example.com>"));
                Assert.StartsWith("354 ", smtp.Say("DATA"));
                // A header block, a blank line and the body, ended by a line holding only a dot,
                // which closes DATA.
                Assert.Equal("250 Message Sent", smtp.Say("Subject: counted\r\nX-Test: yes\r\n\r\nbody\r\n."));
                // One mail a conversation: a second MAIL FROM is refused, not left unanswered.
                Assert.EndsWith("Expecting: QUIT", smtp.Say("MAIL FROM:<tests@example.com>"));
                // Clients such as Python's smtplib send their commands in lower case.
                Assert.StartsWith("221", smtp.Say("quit"));
                // Closed reads one more line, so a null means the server hung up after QUIT.
                Assert.True(smtp.Closed());
            }
            Site.WaitFor(() => Site.MessageCount() > before);
            Assert.Equal(before + 1, Site.MessageCount());
        }

        [Fact]
        public void AboutPageSaysWhatTheSiteIsFor()
        {
            Assert.Contains("development team", Site.Get("/Home/About"));
        }

        [Fact]
        public void MessageListShowsSubjectAndRecipient()
        {
            var to = Site.NewName("list") + "@example.com";
            var subject = Site.NewName("listed");
            // The RCPT address is sent in angle brackets, but Lists matches the bare address, so
            // the list shows it without them.
            Site.Deliver("<" + to + ">", subject);
            Assert.True(Site.Lists(to, subject));
        }

        [Fact]
        public void UserMessagesShowOnlySubscribedAddresses()
        {
            var subscribed = Site.NewName("mine") + "@example.com";
            var mine = Site.NewName("mine");
            var other = Site.NewName("other");
            // These recipients go without angle brackets, unlike the other tests, so both RCPT
            // forms must be accepted.
            Site.Deliver(subscribed, mine);
            Site.Deliver(Site.NewName("other") + "@example.com", other);
            LetForwardingPass();
            // The subscription is made after delivery, so the user page must also show mail that
            // arrived before subscribing.
            Assert.Equal(HttpStatusCode.Redirect, PostSubscription(subscribed, "me@example.com").StatusCode);

            var page = Site.Get("/Messages/UserMessages");
            Assert.Contains(mine, page);
            // The other subject is unique, so its absence cannot be hidden by an older row.
            Assert.DoesNotContain(other, page);
        }

        [Fact]
        public void BodyIsTheDecodedBodyAsSentAndEmptyForUnknownId()
        {
            // Quoted-printable: "=" before CRLF is a soft break that joins "Hello" and "world",
            // "=3D" decodes to "=", and "=0D=0A" to CRLF.
            var id = Site.Deliver("<body@example.com>", Site.NewName("body"), "Hello=\r\nworld =3D 1\r\none=0D=0Atwo");
            Assert.Equal("Helloworld = 1\r\none\r\ntwo", Site.Get("/Messages/Body/" + id));
            // NextId numbers from 1, so messages-0 names no stored message, and its body comes
            // back empty rather than as an error.
            Assert.Equal("", Site.Get("/Messages/Body/messages-0"));
        }

        [Fact]
        public async Task DeleteRemovesTheMessageAndRedirectsToTheList()
        {
            var subject = Site.NewName("deleted");
            var id = Site.Deliver("<delete@example.com>", subject);
            // Deleting an id that does not exist must also redirect to the list, not fail.
            foreach (var target in new[] { id, "messages-0" })
            {
                var response = await Site.Web.GetAsync("/Messages/Delete/" + target);
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal("/Messages", response.Headers.Location.OriginalString);
            }
            Assert.Null(Site.IdOf(subject));
            // A deleted id reads like an unknown one: an empty body.
            Assert.Equal("", Site.Get("/Messages/Body/" + id));
        }

        [Fact]
        public void SubscribeFormStoresTheSubscriptionAndRemembersTheAddress()
        {
            var to = Site.NewName("sub") + "@example.com";
            var real = Site.NewName("real") + "@example.com";
            var id = Site.Deliver(to, Site.NewName("subscribe"));
            LetForwardingPass();

            // The subscribe form for a message comes prefilled with that message's recipient.
            Assert.Contains("value=\"" + to + "\"", Site.Get("/Messages/Subscribe/" + id));
            Assert.Equal(HttpStatusCode.Redirect, PostSubscription(to, real).StatusCode);

            Assert.Equal("true", Site.Get("/Messages/IsSubscribed/" + to));
            Assert.Equal("false", Site.Get("/Messages/IsSubscribed/nobody@example.com"));
            // Once subscribed, the form shows the forwarding address stored for the recipient.
            Assert.Contains("value=\"" + real + "\"", Site.Get("/Messages/Subscribe/" + id));
        }

        [Fact]
        public void SettingsAnswerTheListenAddressAndPort()
        {
            // Settings answer as bare text, matching the address and port SmtpConversation
            // connects to.
            Assert.Equal("127.0.0.1", Site.Get("/Settings/SMTPListenAddress"));
            Assert.Equal("8025", Site.Get("/Settings/SMTPListenPort"));
        }

        [Fact]
        public void CommandOutOfOrderIsRefusedAndTheConversationGoesOnFromHelo()
        {
            using (var smtp = new SmtpConversation())
            {
                // MAIL FROM before HELO gets a 500 that names the expected command; the connection
                // stays open for a fresh HELO.
                var refused = smtp.Say("MAIL FROM:<tests@example.com>");
                Assert.StartsWith("500 ", refused);
                Assert.EndsWith("Expecting: HELO", refused);
                Assert.StartsWith("250 ", smtp.Say("HELO tests"));
                Assert.StartsWith("250 ", smtp.Say("MAIL FROM:<tests@example.com>"));
            }
        }

        [Fact]
        public void SubscriberGetsACopyThroughTheRelay()
        {
            var to = Site.NewName("fwd") + "@example.com";
            var real = Site.NewName("real") + "@example.com";
            var subject = Site.NewName("forwarded");
            // The subscription comes before delivery and skips LetForwardingPass, since this test
            // wants the forwarded copy; WaitFor allows up to 15 s for it to be listed under the
            // real address.
            PostSubscription("<" + to + ">", real);
            Site.Deliver("<" + to + ">", subject);
            Site.WaitFor(() => Site.Lists(real, subject));
        }
    }
}

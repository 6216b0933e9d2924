/*
 * Builds a page of messages, newest first, either across all messages or restricted to those whose
 * To address matches one of a user's subscriptions. startAt and count default to the first 20
 * messages.
 */
using System.Collections.Generic;
using System.Linq;

using Raven.Client;
using Raven.Client.Linq;

namespace Mailias.UI.Web.Models
{
    public class MessagesIndexViewModel
    {
        public List<Message> MessageList { get; set; }

        public int StartAt { get; set; }

        public int Count { get; set; }

        public static MessagesIndexViewModel Create(IDocumentSession session, int startAt = 0, int count = 20)
        {
            // Here the ordering and paging are part of the database query itself.
            var model = new MessagesIndexViewModel
                            {
                                MessageList =
                                    session.Query<Message>().OrderByDescending(m => m.CreatedOn).Skip(startAt).Take(
                                        count).ToList()
                            };

            return model;
        }

        public static MessagesIndexViewModel CreateForUser(IDocumentSession session, string currentUserName, int startAt = 0, int count = 20)
        {
            var model = new MessagesIndexViewModel();

            var subscriptions = from s in session.Query<Subscription>()
                                where s.Username == currentUserName
                                select s;

            var subscribedMessages = new List<Message>();
            // One query per subscription; the results are merged in memory before ordering and
            // paging, so paging applies to the combined list.
            subscriptions.ToList().ForEach(s => subscribedMessages.AddRange((from m in session.Query<Message>()
                                                                            where m.To == s.To
                                                                            select m).ToList()));

            // Distinct compares Message instances by reference, since Message does not override
            // Equals.
            model.MessageList = subscribedMessages.Distinct().OrderByDescending(m => m.CreatedOn)
                .Skip(startAt).Take(count).ToList();
            return model;
        }

    }
}

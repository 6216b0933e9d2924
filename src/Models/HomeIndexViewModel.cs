/*
 * Landing-page model. The parameterless Create fills in the fixed title and description, and the
 * session overload adds the number of stored messages.
 */
using System.Linq;
using Raven.Client;

namespace Mailias.UI.Web.Models
{
    public class HomeIndexViewModel
    {
        public string Title { get; set; }

        public string ServerName { get; set; }

        public string Hostname { get; set; }

        public string Message { get; set; }

        public int MessageCount { get; set; }

        public static HomeIndexViewModel Create()
        {
            var model = new HomeIndexViewModel
                            {
                                Title = "Welcome to Mailias",
                                Message =
                                    "This tool is used to provide SMTP services to a development team without sending SMTP mail to the internet."
                            };

            return model;
        }

        public static HomeIndexViewModel Create(IDocumentSession session)
        {
            var model = Create();
            // Counts every Message document, not only those of the current user.
            model.MessageCount = session.Query<Message>().Count();

            return model;
        }



    }
}

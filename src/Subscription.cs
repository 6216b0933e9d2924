/*
 * Links a user to a mail To address and the real address they gave.
 */
namespace Mailias.UI.Web
{
    public class Subscription
    {
        public string Id { get; set; }

        public string Username { get; set; }

        public string To { get; set; }

        public string RealEmailAddress { get; set; }

    }
}

/*
 * Web actions over stored messages and per-user subscriptions, all using the document session that
 * the base controller opens and saves around each action. Index lists the newest messages, and
 * UserMessages lists only those sent to addresses the current user subscribed to. Body returns a
 * message's raw text, and Delete queues a removal that is committed after the action succeeds.
 * Subscribe looks up the message and the user's email address, then stores a Subscription that
 * links the message's To address to that real address and caches the address in session state. The
 * email address comes from session state if present, otherwise from an Active Directory search by
 * account name.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

using Mailias.UI.Web.Models;

namespace Mailias.UI.Web.Controllers
{
    public class MessagesController : BaseDocumentStoreController
    {
        /// <summary>
        /// Session-state key under which the user's resolved email address is cached, read by
        /// GetEmailAddress and written by both it and SetEmailAddress.
        /// </summary>
        private const string EmailAddressSessionKey = "CurrentUsersEmailAddress";
        /// <summary>
        /// Both keys name entries in the ActiveDirectorySettings configuration section.
        /// </summary>
        private const string EmailPropertyNameKey = "emailPropertyName";
        private const string DomainSuffixKey = "domainSuffix";
        private string _currentUserName;

        [HttpGet]
        public ActionResult Index()
        {
            var messages = MessagesIndexViewModel.Create(DocumentSession);

            return View(messages);
        }

        [HttpGet]
        public ActionResult UserMessages()
        {
            var messages = MessagesIndexViewModel.CreateForUser(DocumentSession, this.CurrentUserName);

            return View(messages);
        }

        [HttpGet]
        public string Body(string id)
        {
            // An unknown id yields an empty body rather than a not-found result.
            var message = DocumentSession.Load<Message>(id);
            if (message != null)
            {
                return message.Body;
            }
            return string.Empty;
        }

        [HttpGet]
        public ActionResult Delete(string id)
        {
            var message = DocumentSession.Load<Message>(id);

            if (message != null)
            {
                // Only queued here; the base controller's SaveChanges commits the delete after the
                // action completes without an exception.
                DocumentSession.Delete(message);
            }

            return RedirectToAction("Index");
        }

        [HttpGet]
        public ActionResult Subscribe(string id)
        {
            var username = string.Empty;
            var userEmailAddress = string.Empty;
            Message message = null;
            var parallelOptions = new ParallelOptions();
            // Runs the two lookups side by side only on machines with more than three processors:
            // 4 processors gives a limit of 2, while 2 processors gives 1, so they run one after
            // the other.
            parallelOptions.MaxDegreeOfParallelism = Environment.ProcessorCount > 3 ? 2 : 1;

            // Read once here so the lookup task receives the name as a plain argument.
            username = CurrentUserName;
            Parallel.Invoke(parallelOptions, () =>
                                                 {
                                                     userEmailAddress = this.GetEmailAddress(username);
                                                 },
                            () =>
                            {
                                message = DocumentSession.Load<Message>(id);
                            });

            if (message == null) return HttpNotFound();

            ViewBag.ToAddress = message.To;
            ViewBag.SubscriberEmail = userEmailAddress;

            return View();
        }

        [HttpPost]
        public ActionResult Subscribe(FormCollection collection)
        {
            var emailAddress = collection["EmailAddress"];
            // The posted ToAddress has its HTML-escaped angle brackets turned back into literal
            // ones, so it compares equal to the raw To value on messages in IsSubscribed and
            // CreateForUser.
            var subscription = new Subscription
                                   {
                                       RealEmailAddress = emailAddress,
                                       To = collection["ToAddress"].Replace("&lt;", "<").Replace("&gt;", ">"),
                                       Username = CurrentUserName
                                   };

            DocumentSession.Store(subscription);
            // Caches the posted address so later Subscribe pages prefill it without another
            // directory search.
            this.SetEmailAddress(emailAddress);
            return RedirectToAction("Index");
        }

        [HttpGet]
        public JsonResult IsSubscribed(string id)
        {

            var subscriptions = from s in DocumentSession.Query<Subscription>()
                                where s.Username == this.CurrentUserName
                                select s;

            // AllowGet is needed for MVC to return JSON to a GET request; the result is true when
            // any of the user's subscriptions has this To address.
            return new JsonResult
                       {
                           Data = subscriptions.Any(s => s.To == id),
                           JsonRequestBehavior = JsonRequestBehavior.AllowGet
                       };
        }

        public string CurrentUserName
        {
            get
            {
                // Cached per controller instance, so User.Identity is read at most once per
                // request.
                if (this._currentUserName == null)
                {
                    this._currentUserName = User.Identity.Name;
                }

                return this._currentUserName;
            }
        }

        private string GetEmailAddress(string username)
        {
            // Without session state, no directory search is attempted and the address is empty.
            if (HttpContext.Session == null) return string.Empty;

            if (this.HttpContext.Session[EmailAddressSessionKey] == null)
            {
                var emailAddress = this.GetEmailAddressFromActiveDirectory(username);
                this.Session[EmailAddressSessionKey] = emailAddress;

                return emailAddress;
            }
            return this.Session[EmailAddressSessionKey].ToString();
        }

        private void SetEmailAddress(string emailAddress)
        {
            this.Session[EmailAddressSessionKey] = emailAddress;
        }

        private string GetEmailAddressFromActiveDirectory(string username)
        {
            var adConfiguration = (NameValueCollection)ConfigurationManager.GetSection("ActiveDirectorySettings");
            var emailPropertyName = adConfiguration[EmailPropertyNameKey]; //Typical configurable value to support multi-tenant indentify mgmt systems. 
            var accountName = username.Substring(username.LastIndexOf('\\') + 1);
            var ldapName = Environment.UserDomainName;

            string ldapPathFormat = "LDAP://{0}.{1}/DC={0}, DC={1}";
            // Matches a single user object by its samAccountName.
            string filter = @"(&(samAccountName={0})(objectCategory=person)(objectClass=user))";

            try
            {
                SearchResult searchResult = null;

                var ldapPath = string.Format(ldapPathFormat, ldapName, adConfiguration[DomainSuffixKey]);
                using (DirectoryEntry directoryEntry = new System.DirectoryServices.DirectoryEntry(ldapPath))
                {
                    using (DirectorySearcher ds = new DirectorySearcher(directoryEntry))
                    {
                        ds.Filter = string.Format(filter, accountName);
                        searchResult = ds.FindOne();
                    }
                }



                // Any exception in the search or property read is caught below and ends in the
                // empty-string return.
                using (var result = searchResult.GetDirectoryEntry())
                {
                    return result != null ? result.Properties[emailPropertyName].Value.ToString() : string.Empty;
                }
            }
            catch (Exception)
            {

            }

            return string.Empty;
        }
    }
}

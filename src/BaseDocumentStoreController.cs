/*
 * Gives each top-level MVC action a document session. The session is opened before the action
 * runs, its pending changes are saved afterwards if the action threw no exception, and then it is
 * disposed. Child actions are skipped at both ends.
 */
using System;
using System.Web.Mvc;

using Raven.Client;

namespace Mailias.UI.Web
{
    public class BaseDocumentStoreController : Controller
    {
        public IDocumentSession DocumentSession { get; set; }

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext.IsChildAction)
            {
                return ;
            }

            DocumentSession = MailiasDocumentStore.Instance.OpenSession();
            base.OnActionExecuting(filterContext);
        }

        protected override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            if (filterContext.IsChildAction)
            {
                return ;
            }

            // When the action throws, SaveChanges is skipped, so every store and delete the action
            // queued is dropped.
            if (DocumentSession != null && filterContext.Exception == null)
            {
                DocumentSession.SaveChanges();
            }
            DocumentSession.Dispose();

            base.OnActionExecuted(filterContext);

        }
    }
}

/*
 * Home pages: the index model carries the stored message count, the server machine name and the
 * request host, and About is a plain view.
 */
using System;
using Mailias.UI.Web.Models;
using System.Web.Mvc;

namespace Mailias.UI.Web.Controllers
{
    public class HomeController : BaseDocumentStoreController
    {
        public ActionResult Index()
        {
            var model = HomeIndexViewModel.Create(DocumentSession);
            model.ServerName = Server.MachineName;

            // Any error reading the host leaves Hostname unset instead of failing the page.
            try
            {
                model.Hostname = Request.Url.DnsSafeHost;
            }
            catch (Exception)
            {
            }

            return View(model);
        }

        public ActionResult About()
        {
            return View();
        }
    }
}

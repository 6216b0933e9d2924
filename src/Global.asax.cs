/*
 * Boots the web application. It registers the global error filter and default route, makes sure
 * the database folder named by the MailiasDb connection string exists, and initializes the shared
 * document store. It then starts the SMTP listener on a background task, so startup and request
 * handling are not blocked by its listening loop. Listener settings come from the
 * MailiasSmtpServer configuration section.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using NLog;

namespace Mailias.UI.Web
{
    // Note: For instructions on enabling IIS6 or IIS7 classic mode, 
    // visit http://go.microsoft.com/?LinkId=9394801

    public class MvcApplication : System.Web.HttpApplication
    {

        #region Vars

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected Task _smtpServer;
        protected CancellationTokenSource _smtpServerCancelTokenSource;

        #endregion

        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // HandleErrorAttribute renders the error view for unhandled action exceptions when
            // custom errors are enabled.
            filters.Add(new HandleErrorAttribute());
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // An empty URL maps to Home/Index, and id may be omitted.
            routes.MapRoute(
                "Default", // Route name
                "{controller}/{action}/{id}", // URL with parameters
                new { controller = "Home", action = "Index", id = UrlParameter.Optional } // Parameter defaults
                );

        }

        protected void Application_Start()
        {
            logger.Info("Mailias Web Application is being started.");

            AreaRegistration.RegisterAllAreas();

            RegisterGlobalFilters(GlobalFilters.Filters);
            RegisterRoutes(RouteTable.Routes);

            // The connection string holds a virtual path, which is mapped to a physical folder
            // here.
            string dataDir = HttpContext.Current.Server.MapPath(ConfigurationManager.ConnectionStrings["MailiasDb"].ConnectionString);

            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }

            // Must run before any request, because MailiasDocumentStore.Instance throws until it
            // has been initialized.
            var documentStore = MailiasDocumentStore.Initialize(dataDir);


            // Built outside the try, so an unparsable address in configuration fails application
            // start.
            SMTPServerSettings settings = new SMTPServerSettings();
            
            try
            {
                
                    _smtpServerCancelTokenSource = new CancellationTokenSource();

                    //The Listen method runs an infinate loop on the main thread so in order to keep the web app working we need to run it on another thread 
                _smtpServer = Task.Factory.StartNew(() =>
                                                    {
                                                        SMTPServer.StartListening(settings);
                                                    }, _smtpServerCancelTokenSource.Token);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

        }

    }
}

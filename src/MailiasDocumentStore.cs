/*
 * Holds one process-wide embedded RavenDB store. Initialize creates it on the given data folder
 * with "-" as the id separator, and Instance returns it, throwing until Initialize has run.
 */
using Raven.Client;
using Raven.Client.Embedded;

namespace Mailias.UI.Web
{
    public class MailiasDocumentStore
    {
        static IDocumentStore _instance;

        public static IDocumentStore Instance
        {
            get
            {
                if (_instance == null)
                {
                    throw new System.InvalidOperationException("IDocumentStore has not been initialized");
                }
                return _instance;
            }
        }


        public static IDocumentStore Initialize(string dataDirectory)
        {
            _instance = new EmbeddableDocumentStore { DataDirectory = dataDirectory };
            // Generated ids use "-" instead of RavenDB's default "/", so an id fits the single
            // {id} route segment.
            _instance.Conventions.IdentityPartsSeparator = "-";
            _instance.Initialize();
            return _instance;
        }
    }
}

// Stand-in for RavenDB's embedded client (Raven.Client), which no registry here serves.
// Only the members that Mailias calls; documents are kept as JSON files by EmbeddableDocumentStore.
using System;
using Raven.Client.Linq;

namespace Raven.Client
{
    public interface IDocumentStore
    {
        DocumentConvention Conventions { get; }

        IDocumentStore Initialize();

        IDocumentSession OpenSession();
    }

    public interface IDocumentSession : IDisposable
    {
        T Load<T>(string id);

        void Store(object entity);

        void Delete<T>(T entity);

        IRavenQueryable<T> Query<T>();

        void SaveChanges();
    }

    public class DocumentConvention
    {
        public string IdentityPartsSeparator { get; set; }
    }
}

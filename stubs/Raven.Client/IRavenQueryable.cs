// Stand-in for RavenDB's embedded client: the queryable that IDocumentSession.Query<T>() returns,
// running LINQ to Objects over the documents of one collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Raven.Client.Linq
{
    public interface IRavenQueryable<T> : IOrderedQueryable<T>
    {
    }

    internal class RavenQueryable<T> : IRavenQueryable<T>
    {
        private readonly IQueryable<T> _source;

        public RavenQueryable(IEnumerable<T> documents)
        {
            _source = documents.AsQueryable();
        }

        public Type ElementType { get { return _source.ElementType; } }

        public Expression Expression { get { return _source.Expression; } }

        public IQueryProvider Provider { get { return _source.Provider; } }

        public IEnumerator<T> GetEnumerator()
        {
            return _source.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

// Stand-in for RavenDB's embedded client: keeps each document as a JSON file under DataDirectory,
// one folder a collection, and hands out ids from a counter file that a delete never lowers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Raven.Client.Linq;

namespace Raven.Client.Embedded
{
    public class EmbeddableDocumentStore : IDocumentStore
    {
        private readonly object _sync = new object();

        public EmbeddableDocumentStore()
        {
            // Conventions starts with no IdentityPartsSeparator in this stub, so NextId puts
            // nothing between collection name and number unless one is set; RavenDB's own
            // convention defaults to a slash.
            Conventions = new DocumentConvention();
        }

        public string DataDirectory { get; set; }

        public DocumentConvention Conventions { get; private set; }

        public IDocumentStore Initialize()
        {
            Directory.CreateDirectory(DataDirectory);
            return this;
        }

        public IDocumentSession OpenSession()
        {
            return new DocumentSession(this);
        }

        internal string NextId(Type type)
        {
            lock (_sync)
            {
                var counterFile = Path.Combine(DataDirectory, CollectionOf(type) + ".last");
                var last = File.Exists(counterFile) ? long.Parse(File.ReadAllText(counterFile)) : 0;
                File.WriteAllText(counterFile, (last + 1).ToString());
                return CollectionOf(type) + Conventions.IdentityPartsSeparator + (last + 1);
            }
        }

        internal object Read(Type type, string id)
        {
            lock (_sync)
            {
                var file = PathOf(type, id);
                return File.Exists(file) ? JsonConvert.DeserializeObject(File.ReadAllText(file), type) : null;
            }
        }

        internal List<object> ReadAll(Type type)
        {
            lock (_sync)
            {
                var folder = Path.Combine(DataDirectory, CollectionOf(type));
                if (!Directory.Exists(folder))
                {
                    return new List<object>();
                }
                return Directory.GetFiles(folder, "*.json")
                    .Select(file => JsonConvert.DeserializeObject(File.ReadAllText(file), type)).ToList();
            }
        }

        internal void Save(IEnumerable<object> stored, IEnumerable<object> deleted)
        {
            lock (_sync)
            {
                foreach (var entity in stored)
                {
                    var file = PathOf(entity.GetType(), DocumentSession.GetId(entity));
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, JsonConvert.SerializeObject(entity));
                }
                foreach (var entity in deleted)
                {
                    File.Delete(PathOf(entity.GetType(), DocumentSession.GetId(entity)));
                }
            }
        }

        private static string CollectionOf(Type type)
        {
            return type.Name.ToLowerInvariant() + "s";
        }

        private string PathOf(Type type, string id)
        {
            return Path.Combine(DataDirectory, CollectionOf(type), Uri.EscapeDataString(id) + ".json");
        }
    }

    internal class DocumentSession : IDocumentSession
    {
        private readonly EmbeddableDocumentStore _store;
        private readonly Dictionary<string, object> _entities = new Dictionary<string, object>();
        private readonly List<object> _stored = new List<object>();
        private readonly List<object> _deleted = new List<object>();

        public DocumentSession(EmbeddableDocumentStore store)
        {
            _store = store;
        }

        internal static string GetId(object entity)
        {
            return (string)entity.GetType().GetProperty("Id").GetValue(entity, null);
        }

        public T Load<T>(string id)
        {
            object entity;
            if (!_entities.TryGetValue(id, out entity))
            {
                entity = _store.Read(typeof(T), id);
                if (entity != null)
                {
                    _entities[id] = entity;
                }
            }
            return entity is T ? (T)entity : default(T);
        }

        public void Store(object entity)
        {
            var id = GetId(entity);
            if (id == null)
            {
                id = _store.NextId(entity.GetType());
                entity.GetType().GetProperty("Id").SetValue(entity, id, null);
            }
            _entities[id] = entity;
            _deleted.Remove(entity);
            if (!_stored.Contains(entity))
            {
                _stored.Add(entity);
            }
        }

        /// <summary>
        /// Deleting an entity the session does not track is accepted here, unlike RavenDB, which
        /// throws for an unknown instance.
        /// </summary>
        public void Delete<T>(T entity)
        {
            _stored.Remove(entity);
            _deleted.Add(entity);
        }

        /// <summary>
        /// Queries here read the saved files directly and always reflect the last SaveChanges,
        /// unlike RavenDB, whose queries go through indexes that may still be stale.
        /// </summary>
        public IRavenQueryable<T> Query<T>()
        {
            var documents = new List<T>();
            foreach (var read in _store.ReadAll(typeof(T)))
            {
                object entity;
                var id = GetId(read);
                if (!_entities.TryGetValue(id, out entity))
                {
                    _entities[id] = entity = read;
                }
                if (entity is T && !_deleted.Contains(entity))
                {
                    documents.Add((T)entity);
                }
            }
            return new RavenQueryable<T>(documents);
        }

        public void SaveChanges()
        {
            _store.Save(_stored, _deleted);
            _stored.Clear();
            _deleted.Clear();
        }

        public void Dispose()
        {
        }
    }
}

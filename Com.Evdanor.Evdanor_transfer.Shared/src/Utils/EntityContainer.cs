/*
 * Holds, for each closed type T, a separate in-memory registry of entities keyed by their Guid,
 * stored in an unbounded Cache with no file. Every method requires T values that are Entity
 * instances. Register gives new entities a Guid, and lookups read back through the cache's locked
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    public static class EntityContainer<T>
    {

        public static void Register(T entity)
        {
            var entityCast = entity as Entity;
            if (entityCast == null)
                throw new NullReferenceException("NULL or Can not work on this type, needs to be an Entity !");

            if (!entityCast.HasGuid())
                entityCast.Guid = Guid.NewGuid();

            // Without force, registering a second object under a Guid already present keeps the
            // first object.
            Entities.Set(entityCast.Guid, entity, false);
        }

        public static void UnRegister(T entity)
        {
            var entityCast = entity as Entity;
            if (entityCast == null)
                throw new NullReferenceException("NULL or Can not work on this type, needs to be an Entity !");

            Entities.Remove(entityCast.Guid);
        }

        public static T GetEntity(Guid key)
        {
            return Entities.Get(key);
        }

        public static List<T> GetEntities(IEnumerable<Guid> listGuids)
        {
            if (listGuids == null)
                return Entities.Get().ToList();

            var listEntities = new List<T>();
            foreach (var guid in listGuids)
            {
                if (Entities.IsInCache(guid))
                {
                    // The check and the read take the lock separately. An entry removed in between
                    // comes back as default and is skipped by the null check. Repeated Guids give
                    // repeated results.
                    var entity = Entities.Get(guid);
                    if(entity != null)
                        listEntities.Add(entity);
                }
            }
            return listEntities;
        }

        #region Fields
        private static readonly ICache<Guid, T> Entities = new Cache<Guid, T>();
        #endregion
    }
}

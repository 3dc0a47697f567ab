using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Process-wide registry of entities of type T keyed by their Guid. Each closed T has its own
    /// static cache.
    /// </summary>
    public static class EntityContainer<T>
    {

        public static void Register(T entity)
        {
            var entityCast = entity as Entity;
            if (entityCast == null)
                throw new NullReferenceException("NULL or Can not work on this type, needs to be an Entity !");

            // Assigns a new Guid on first registration. The entity is mutated before insertion.
            if (!entityCast.HasGuid())
                entityCast.Guid = Guid.NewGuid();

            // Without force, re-registering an already known Guid keeps the first stored instance.
            ToEntity.Set(entityCast.Guid, entity, false);
        }

        public static void UnRegister(T entity)
        {
            var entityCast = entity as Entity;
            if (entityCast == null)
                throw new NullReferenceException("NULL or Can not work on this type, needs to be an Entity !");

            ToEntity.Remove(entityCast.Guid);
        }

        public static T GetEntity(Guid key)
        {
            return ToEntity.Get(key);
        }

        public static List<T> GetEntities(IEnumerable<Guid> listGuids)
        {
            // A null list returns every registered entity, not an empty list.
            if (listGuids == null)
                return ToEntity.Get().ToList();

            var listEntities = new List<T>();
            foreach (var guid in listGuids)
            {
                if (ToEntity.IsInCache(guid))
                {
                    var entity = ToEntity.Get(guid);
                    if(entity != null)
                        listEntities.Add(entity);
                }
            }
            return listEntities;
        }

        #region Fields
        private static readonly ICache<Guid, T> ToEntity = new Cache<Guid, T>();
        #endregion
    }
}

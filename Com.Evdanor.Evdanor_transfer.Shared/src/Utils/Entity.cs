/*
 * Gives an object a Guid identity that serializes to JSON as "GUID". Opt-in serialization means
 * only members marked with JsonProperty are written.
 */
using System;
using Newtonsoft.Json;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class Entity
    {
        public virtual bool HasGuid()
        {
            // Guid.Empty marks an entity that has no identity yet. EntityContainer.Register gives
            // such an entity a fresh Guid.
            return !_guid.Equals(Guid.Empty);
        }

        [JsonProperty(PropertyName = "GUID")]
        public virtual Guid Guid
        {
            get { return _guid; }
            set
            {
                _guid = value;
            }
        }

        #region Fields
        private Guid _guid = Guid.Empty;
        #endregion
    }
}

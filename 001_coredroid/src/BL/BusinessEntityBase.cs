using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// Identifier is the local SQLite key and is kept out of JSON. InMemory is neither stored nor
    /// serialized.
    /// </summary>
    public abstract class BusinessEntityBase : IBusinessEntity
    {
        public BusinessEntityBase()
        {
        }

        /// <summary>
        /// Id for an object in the business database.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement, JsonIgnore]
        public int Identifier { get; set; }

        /// <summary>
        /// Keeps record of if this object has been changed and needs to be serialized and uploaded.
        /// </summary>
        [JsonIgnore]
        public bool IsChanged { get; set; }

        /// <summary>
        /// Keeps record of if this object has been serialized yet or not
        /// </summary>
        [JsonIgnore, Ignore]
        public bool InMemory
        {
            get;
            set;
        }
    }
}

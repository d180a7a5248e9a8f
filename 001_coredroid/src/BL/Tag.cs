/*
 * Defines serializable data types. TagList wraps tags, groups and a server time read from JSON;
 * Response carries a result with a boolean view of it; and Tag is both a JSON object and a SQLite
 * row. On Tag, the attributes decide where each property goes: JsonIgnore keeps the foreign keys
 * out of JSON, Ignore keeps Delete and NotInBackend out of the database, and ManyToMany links tags
 * to receipts and stores through intermediate tables.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    public class TagList
    {
        [JsonProperty("tags")]
        public List<Tag> Tags { get; set; }

        [JsonProperty("groups")]
        public List<TagGroup> Groups { get; set; }

        [JsonProperty("serverTime")]
        public DateTime ServerTime { get; set; }
    }

    public class Response
    {
        protected string result;
        protected string description;
        protected string message;
        protected bool isException;

        public Response()
        {
        }

        public string Result
        {
            get { return this.result; }
            set { this.result = value; }
        }

        /// <summary>
        /// Success is a view of result. Reading gives true only when result is exactly "success"
        /// (case-sensitive; null gives false). Setting writes "success" or "failed", replacing any
        /// other Result value.
        /// </summary>
        public bool Success
        {
            get { return this.result == "success"; }
            set { this.result = value ? "success" : "failed"; }
        }

        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }

        public bool IsException { get; set; }
    }

    public class Tag : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Sent in JSON but not stored by SQLite, so it is lost when a tag is read back from the
        /// database.
        /// </summary>
        [JsonProperty("delete")]
        [Ignore]
        public bool Delete { get; set; }

        /// <summary>
        /// This is used by the backend to create QualifiedNames which are
        /// hierarchical in nature, e.g. when new Receipts are sent from
        /// client to backend.
        /// </summary>
        [JsonProperty("qualifiedName")]
        public string QualifiedName { get; set; }

        [JsonProperty("receiptCount")]
        public int ReceiptCount { get; set; }

        [JsonProperty("lastUpdated")]
        public DateTime LastUpdated { get; set; }

        [JsonProperty("dateCreated")]
        public DateTime DateCreated { get; set; }

        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public StatusType Status { get; set; }

        [ManyToMany(typeof(ReceiptTagIntermediate))]
        public List<Receipt> Receipts { get; set; }

        [ManyToMany(typeof(StoreTagIntermediate))]
        public List<Store> Stores { get; set; }

        /// <summary>
        /// Stored as foreign keys but kept out of JSON, so they never reach or come from the
        /// backend payload.
        /// </summary>
        [ForeignKey(typeof(Store)), JsonIgnore]
        public int StoreId { get; set; }

        [ForeignKey(typeof(TagGroup)), JsonIgnore]
        public int TagGroupId { get; set; }

        // true if this entity is only an ExpenseRecordTag suggestion, as opposed
        // to a stored ExpenseRecordTag
        [JsonIgnore, Ignore]
        public bool NotInBackend { get; set; }

        [JsonProperty("groupId")]
        public string GroupId { get; set; }

        /// <summary>
        /// Copies the scalar values but sets Status to NEW and leaves Delete, Receipts and Stores
        /// at their defaults, so the copy carries no links to receipts or stores.
        /// </summary>
        public Tag Clone()
        {
            return new Tag()
            {
                Id = this.Id,
                IsChanged = this.IsChanged,
                Identifier = this.Identifier,
                Name = this.Name,
                QualifiedName = this.QualifiedName,
                ReceiptCount = this.ReceiptCount,
                LastUpdated = this.LastUpdated,
                DateCreated = this.DateCreated,
                Status = StatusType.NEW,
                StoreId = this.StoreId,
                TagGroupId = this.TagGroupId,
                NotInBackend = this.NotInBackend,
                GroupId = this.GroupId
            };
        }
    }
}

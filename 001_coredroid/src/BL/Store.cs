using System;
using System.Collections.Generic;
using System.Linq;

using com.torrolix.mobile.core.SAL;
using com.torrolix.mobile.core.DL;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using SQLite.Net;
using SQLite.Net.Attributes;

using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Store.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class Store : BusinessEntityBase, IRemoteObject, IStatusObject
	{
        /// <summary>
        // Add tag to tag groups of store
        /// </summary>
        public void AddTag(Tag tag, string tagGroupId)
        {
            // The store is marked changed even when the tag is already present.
            IsChanged = true;
            if (Tags == null)
            {
                Tags = new List<Tag>();
            }
            // Tags are matched by Id only, so a clone or a different instance with the same Id
            // counts as present.
            Tag tmpTag = Tags.Find(t => t.Id == tag.Id);
            if (tmpTag == null)
            {
                // remove from TagsToRemove
                if (TagsToRemove != null)
                {
                    // The lookup key carries only TagId. It cancels a pending backend removal only
                    // if TagToRemove equality compares TagId.
                    TagsToRemove.Remove(new TagToRemove() { TagId = tag.Id });
                }

                // The store keeps its own copy of the tag. NotInBackend marks it as local-only,
                // and RemoveTag then drops it outright instead of queuing a backend removal.
                var newTag = tag.Clone();
                newTag.IsChanged = true;
                newTag.NotInBackend = true;

                Tags.Add(newTag);

                // Add to existing tag group if possible.
                IList<TagGroup> grps = null;
                if (TagGroups != null)
                {
                    // Only the first group with the requested id receives the tag. The early
                    // return skips creating a new group.
                    var groups = TagGroups.Where(t => t.Id == tagGroupId).ToList();
                    grps = groups;
                    if (groups.Count > 0)
                    {
                        groups[0].IsChanged = true;
                        groups[0].AddTag(newTag);
                        return;
                    }
                }
                if (TagGroups == null)
                {
                    TagGroups = new System.Collections.Generic.List<TagGroup>();
                }
                // Create new tag group
                var newGroup = new TagGroup();
                // Group metadata is read from the local database by id. The group must already
                // exist there, because the result is dereferenced without a check.
                var data = SparaKvittotDatabase.GetTagGroupShallow(tagGroupId);
                newGroup.Name = data.Name;
                newGroup.IsDefault = data.IsDefault;
                newGroup.IsMultipleTagsAllowed = data.IsMultipleTagsAllowed;
                newGroup.Status = data.Status;
                newGroup.Identifier = data.Identifier;
                newGroup.Id = tagGroupId;
                newGroup.IsChanged = true;

                newGroup.AddTag(newTag);
                TagGroups.Add(newGroup);
            }
            else
            {
                // The tag is already on the store: any queued removal is cancelled and no
                // duplicate is added.
                if (TagsToRemove != null)
                {
                    TagsToRemove.Remove(new TagToRemove() { TagId = tag.Id });
                }
                tmpTag.IsChanged = true;
            }
        }

		/// <summary>
		/// Removes a tag
		/// </summary>
		/// <returns>True if tag is removed, that is found.</returns>
		/// <param name="tag">The tag to remove</param>
		public bool RemoveTag (Tag tag)
		{
			var removed = false;

			// Tags must be non-null. Only the first matching entry is handled because of the
			// break. A backend tag stays in Tags and is only queued in TagsToRemove, which is why
			// the method returns true without shrinking the list.
			for (var i = Tags.Count - 1; i >= 0; i--) {
				var t = Tags [i];
				if (t.NotInBackend) {
					if (t.Id == tag.Id) {
						Tags.RemoveAt (i);
						RemoveTagFromGroup (tag);
						removed = true;
						break;
					}
				} else {
					if (t.Id == tag.Id) {
						if (TagsToRemove == null) {
							TagsToRemove = new List<TagToRemove> ();
						}
						// StoreId is filled with the local Identifier here, while AddTag and
						// TagIsToBeDeleted build keys with TagId alone.
						TagsToRemove.Add (new TagToRemove () { TagId = tag.Id, StoreId = Identifier });
						IsChanged = true;
						removed = true;
						break;
					}
				}
			}
			return removed;
		}

		/// <summary>
		/// Removes the tag from group.
		/// </summary>
		/// <param name="tag">Tag.</param>
		protected void RemoveTagFromGroup (Tag tag)
		{
			var found = false;
			if (TagGroups == null) {
				return;
			}
			// Iterating backwards lets RemoveAt(i) drop an emptied group without shifting the
			// groups still to visit. The search stops after the first group that held the tag, and
			// every group's Tags must be non-null.
			for (var i = TagGroups.Count - 1; i >= 0 && !found; i--) {
				var group = TagGroups [i];
				for (var j = group.Tags.Count - 1; j >= 0; j--) {
					var t = group.Tags [j];
					if (tag.Id == t.Id) {
						group.Tags.RemoveAt (j);
						found = true;
						if (group.Tags.Count == 0) {
							// remove empty group
							TagGroups.RemoveAt (i);
						}
						break;
					}
				}
			}
		}

        /// <summary>
        /// TagsToRemove must be non-null here. The constructor sets it, but the public setter can
        /// replace it with null.
        /// </summary>
        public bool TagIsToBeDeleted(string identifier)
        {
            return this.TagsToRemove.Contains(new TagToRemove() {TagId = identifier});
        }

        #region Constructors


		/// <summary>
		/// Initializes a new instance of the <see cref="com.torrolix.mobile.core.BL.Store"/> class.
		/// </summary>
		public Store ()
		{
			// Init address so other classes can use it without creating it
			this.Address = new Address2 ();

            // AddTag and RemoveTag tolerate a null list, but TagIsToBeDeleted relies on this
            // initial value.
            TagsToRemove = new List<TagToRemove>();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		[Indexed, JsonProperty ("id")]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the tags.
		/// </summary>
		/// <value>The tags.</value>
		[JsonIgnore]
        [ManyToMany(typeof(StoreTagIntermediate))]
		public List<Tag> Tags { get; set; }

        /// <summary>
        /// Gets or sets the tag groups.
        /// </summary>
        /// <value>The tag groups.</value>
        [JsonProperty("defaultGroups")]
        [Ignore]
        public List<TagGroup> TagGroups { get; set; }

		/// <summary>
		/// Gets or sets the position.
		/// </summary>
		/// <value>The position.</value>
		[JsonProperty ("position"), OneToOne]
		public Position Position { get; set; }

		/// <summary>
		/// Gets or sets the phone.
		/// </summary>
		/// <value>The phone.</value>
		[JsonProperty ("phone")]
		public string Phone { get; set; }

		/// <summary>
		/// Gets or sets the address.
		/// </summary>
		/// <value>The address.</value>
		[JsonProperty ("address"), OneToOne]
		public Address2 Address { get; set; }

		/// <summary>
		/// Gets or sets the vat.
		/// </summary>
		/// <value>The vat.</value>
		[JsonProperty ("vat")]
		public string Vat { get; set; }

		/// <summary>
		/// Gets or sets the store logo URL.
		/// </summary>
		/// <value>The store logo URL.</value>
		[JsonProperty ("iconUrl")]
		public string StoreLogoUrl { get; set; }

		/// <summary>
		/// Gets or sets the type.
		/// </summary>
		/// <value>The type.</value>
		[JsonProperty ("type")]
		[JsonConverter (typeof(StringEnumConverter))]
		public StoreType Type { get; set; }

		/// <summary>
		/// Gets or sets the webshop URL.
		/// </summary>
		/// <value>The webshop URL.</value>
		[JsonProperty ("webshopUrl")]
		public string WebshopUrl { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		[JsonProperty ("name")]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the store location.
		/// </summary>
		/// <value>The store location.</value>
		/// <remarks>No get/set because this is gto from backend</remarks>
		[JsonProperty ("storeLocation")]
		public string StoreLocation {
			get {
				// Derived from Address, which the constructor creates so this getter has something
				// to read. Values arriving in JSON are dropped by the empty setter. Example:
				// street "Street 1", postal code "123 45", city "Town" gives "Street 1\n123 45
				// Town".
				return string.Format ("{0}\n{1} {2}", Address.Street1, Address.PostalCode, Address.City);
			}
			set { }
		}

		/// <summary>
		/// Gets or sets the store URL.
		/// </summary>
		/// <value>The store URL.</value>
		[JsonProperty ("storeUrl")]
		public string StoreUrl { get; set; }

		/// <summary>
		/// Gets or sets the last updated.
		/// </summary>
		/// <value>The last updated.</value>
		[JsonProperty("lastUpdated")]
		public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Gets or sets the foursquare identifier.
        /// </summary>
        /// <value>The foursquare identifier.</value>
        [JsonProperty("foursquareId")]
        public string FoursquareId { get; set; }

		/// <summary>
		/// Gets or sets the current distance.
		/// </summary>
		/// <value>The current distance.</value>
		[JsonProperty ("currentDistance")]
		public int CurrentDistance { get; set; }

		/// <summary>
		/// Gets or sets the status.
		/// </summary>
		/// <value>The status.</value>
		[JsonProperty ("status")]
		[JsonConverter (typeof(StringEnumConverter))]
		public StatusType Status { get; set; }

		/// <summary>
		/// Gets or sets a value indicating if this store created by customer
		/// </summary>
		/// <value><c>true</c> if this instance is customer created; otherwise, <c>false</c>.</value>
		[JsonIgnore, Ignore]
		public bool IsCustomerCreated {
			get {
				// Only CUSTOMER_CREATED counts. Setting false always yields COMPANY_CREATED and
				// does not restore any earlier type.
				return Type == StoreType.CUSTOMER_CREATED;
			}
			set {
				Type = value ? StoreType.CUSTOMER_CREATED : StoreType.COMPANY_CREATED;
			}
		}

		/// <summary>
		/// Gets or sets the receipt identifier.
		/// </summary>
		/// <value>The receipt identifier.</value>
		[ForeignKey (typeof(Receipt)), JsonIgnore]
		public int ReceiptId { get; set; }

		/// <summary>
		/// Gets or sets the suggestions identifier.
		/// </summary>
		/// <value>The suggestions identifier.</value>
		[ForeignKey (typeof(Suggestions)), JsonIgnore]
		public int SuggestionsId { get; set; }

        /// <summary>
        /// Gets or sets the list of store tags to remove on the backend
        /// </summary>
        /// <value>The tags to remove.</value>
        [JsonIgnore]
        [OneToMany]
        public List<TagToRemove> TagsToRemove { get; set; }

        /// <summary>
        /// Gets or sets the uploaded.
        /// True if the store is created in the backend and has a store id value.
        /// </summary>
        /// <value>The uploaded.</value>
        [JsonProperty("uploaded")]
        public bool Uploaded { get; set; }

        /// <summary>
        /// Gets or sets the store identifier.
        /// </summary>
        /// <value>The store identifier.</value>
        [JsonProperty("storeId")]
        public string StoreId { get; set; }
        #endregion
	}
}

using System.Collections.Generic;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Tag group.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class TagGroup : BusinessEntityBase, IRemoteObject
	{
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		[Indexed, JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is multiple tags allowed.
		/// </summary>
		/// <value><c>true</c> if this instance is multiple tags allowed; otherwise, <c>false</c>.</value>
		[JsonProperty("isMultipleTagsAllowed")]
		public bool IsMultipleTagsAllowed { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is default.
		/// </summary>
		/// <value><c>true</c> if this instance is default; otherwise, <c>false</c>.</value>
		[JsonProperty("isDefault")]
		public bool IsDefault { get; set; }

		/// <summary>
		/// Gets or sets the status.
		/// </summary>
		/// <value>The status.</value>
		[JsonProperty ("status")]
		[JsonConverter (typeof(StringEnumConverter))]
		public StatusType Status { get; set; }

		/// <summary>
		/// Gets or sets the tags.
		/// </summary>
		/// <value>The tags.</value>
		[JsonProperty ("tags"), JsonConverter (typeof(GenericListCreationJsonConverter<Tag>))]
		[OneToMany]
		public List<Tag> Tags { get; set; }

		/// <summary>
		/// Adds the tag.
		/// </summary>
		/// <param name="tag">Tag.</param>
		public void AddTag (Tag tag)
		{
			// The tag passed in is changed: its status becomes NEW whatever it was before.
			tag.Status = StatusType.NEW;

			// Tags can be null after construction, so the list is made on the first add.
			if (Tags == null) {
				Tags = new List<Tag> ();
			}
			// There is no duplicate check, so the same tag can be added twice.
			Tags.Add (tag);
		}

		/// <summary>
		/// Clone this instance.
		/// </summary>
		public TagGroup Clone ()
		{
			// The copy gets its own list, so adding or removing tags on it leaves this instance's
			// list unchanged.
			TagGroup result = new TagGroup {
				Id = Id,
				Name = Name,
				IsMultipleTagsAllowed = IsMultipleTagsAllowed,
				IsDefault = IsDefault,
				Status = Status,
				Tags = new List<Tag> ()
			};
			// Tags must not be null here, or this loop throws.
			foreach (var tag in Tags) {

				// Each tag is copied through its own Clone, not shared.
				result.Tags.Add (tag.Clone ());
			}
			return result;
		}
	}
}

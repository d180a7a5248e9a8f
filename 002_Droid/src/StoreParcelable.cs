/*
 * Lets a Store, with its address, tags and optional country, travel through Android parcels.
 * WriteToParcel writes fields in a fixed sequence, and the Parcel constructor reads them back in
 * exactly that sequence, so any field added, removed or reordered in one must change in the other.
 * Android locates the exported CREATOR, whose GenericParcelableCreator calls the Parcel
 * constructor to rebuild each instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{
    public sealed class StoreParcelable : Java.Lang.Object, IParcelable
    {
        /// <summary>
        /// Shared creator handed out through CREATOR; it rebuilds instances by calling the Parcel
        /// constructor.
        /// </summary>
        private static readonly GenericParcelableCreator<StoreParcelable> _creator
        	= new GenericParcelableCreator<StoreParcelable>((parcel) => new StoreParcelable(parcel));
        /// <summary>
        /// The Parcel constructor writes into this instance and its Address rather than assigning a
        /// new store.
        /// </summary>
        private Store _store = new Store();
        
        public Store Store
        {
            get
            {
                return this._store;
            }
            set
            {
                this._store = value;
            }
        }

        /// <summary>
        /// Wraps the given store as is; later changes to that object show through this wrapper.
        /// </summary>
        public StoreParcelable(Store store)
        {
			_store = store;
        }

		public StoreParcelable() 
		{
		}

        /// <summary>
        /// Reads eight strings, then the customer flag, two ids and five integers, then tags and
        /// country, mirroring WriteToParcel value for value.
        /// </summary>
        public StoreParcelable(Parcel inParcel)
        {
            _store.Address.City = inParcel.ReadString();
            _store.Name = inParcel.ReadString();
            _store.Phone = inParcel.ReadString();
            _store.Address.PostalCode = inParcel.ReadString();
            _store.Address.Street1 = inParcel.ReadString();
            _store.Vat = inParcel.ReadString();

            _store.StoreUrl = inParcel.ReadString();
            _store.StoreLogoUrl = inParcel.ReadString();
            // Booleans travel as ints: 1 reads as true and any other value as false.
            _store.IsCustomerCreated = inParcel.ReadInt() == 1 ? true : false;
            _store.Id = inParcel.ReadString();
            _store.FoursquareId = inParcel.ReadString();
            _store.CurrentDistance = inParcel.ReadInt();
            _store.Type = (StoreType)inParcel.ReadInt();
            _store.Identifier = inParcel.ReadInt();
            _store.Status = (StatusType)inParcel.ReadInt();
            _store.IsChanged = inParcel.ReadInt() == 1 ? true : false;

            // The tag count follows; zero leaves Tags as the Store default instead of creating a
            // new list.
            int noTags = inParcel.ReadInt();
            string tempString = "";

            if (noTags > 0)
            {
                _store.Tags = new List<Tag>();
            }


            for (int i = 0; i < noTags; i++)
            {
                Tag tempTag = new Tag();
                tempTag.Name = inParcel.ReadString();
                tempString = inParcel.ReadString();
                // Dates travel as DateTime.ToString text and are read back with DateTime.Parse,
                // both using the current culture.
                tempTag.DateCreated = DateTime.Parse(tempString);
                tempTag.Delete = inParcel.ReadInt() == 1 ? true : false;
                tempTag.GroupId = inParcel.ReadString();
                tempTag.Id = inParcel.ReadString();
                tempString = inParcel.ReadString();
                tempTag.LastUpdated = DateTime.Parse(tempString);
                tempTag.NotInBackend = inParcel.ReadInt() == 1 ? true : false;
                tempTag.QualifiedName = inParcel.ReadString();
                tempTag.ReceiptCount = inParcel.ReadInt();
                tempTag.Status = (StatusType)inParcel.ReadInt();
                tempTag.TagGroupId = inParcel.ReadInt();
                _store.Tags.Add(tempTag);
            }

            // A flag of 1 marks that seven country values follow; 0 means no country and nothing
            // more is read.
            int hasCountry = inParcel.ReadInt();
            if (hasCountry == 1)
            {
                _store.Address.Country = new Country();
                _store.Address.Country.Id = inParcel.ReadString();
                _store.Address.Country.Identifier = inParcel.ReadInt();
                _store.Address.Country.Iso2 = inParcel.ReadString();
                _store.Address.Country.Iso3 = inParcel.ReadString();
                _store.Address.Country.Name = inParcel.ReadString();
                _store.Address.Country.IsChanged = inParcel.ReadInt() == 1 ? true : false;
                tempString = inParcel.ReadString();
                // An empty date string leaves LastUpdated at its default.
                if (!string.IsNullOrEmpty(tempString))
                {
                    _store.Address.Country.LastUpdated = DateTime.Parse(tempString);
                }

            }

        }

        /// <summary>
        /// No file descriptors are written, so the content flags are 0.
        /// </summary>
        public int DescribeContents()
        {
            return 0;
        }

        public void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
            dest.WriteString(_store.Address.City);
            dest.WriteString(_store.Name);
            dest.WriteString(_store.Phone);
            dest.WriteString(_store.Address.PostalCode);
            dest.WriteString(_store.Address.Street1);
            dest.WriteString(_store.Vat);
            dest.WriteString(_store.StoreUrl);
            dest.WriteString(_store.StoreLogoUrl);

            dest.WriteInt(_store.IsCustomerCreated ? 1 : 0);
            dest.WriteString(_store.Id);
            dest.WriteString(_store.FoursquareId);
            dest.WriteInt(_store.CurrentDistance);
            dest.WriteInt((int)_store.Type);
            dest.WriteInt(_store.Identifier);
            dest.WriteInt((int)_store.Status);
            dest.WriteInt(_store.IsChanged ? 1 : 0);

            // A null tag list is written as a count of 0, which the reader handles by not creating
            // a list.
            if (_store.Tags != null)
            {
                dest.WriteInt(_store.Tags.Count);
                foreach (var tag in _store.Tags)
                {
                    // Each tag is written as eleven values in the order the reader consumes them.
                    dest.WriteString(tag.Name);
                    dest.WriteString(tag.DateCreated.ToString());
                    dest.WriteInt(tag.Delete ? 1 : 0);
                    dest.WriteString(tag.GroupId);
                    dest.WriteString(tag.Id);
                    dest.WriteString(tag.LastUpdated.ToString());
                    dest.WriteInt(tag.NotInBackend ? 1 : 0);
                    dest.WriteString(tag.QualifiedName);
                    dest.WriteInt(tag.ReceiptCount);
                    dest.WriteInt((int)tag.Status);
                    dest.WriteInt(tag.TagGroupId);
                }
            }
            else
            {
                dest.WriteInt(0);
            }
            if (_store.Address.Country != null)
            {
                // Presence flag 1 precedes the seven country values, ending with LastUpdated as
                // text.
                dest.WriteInt(1);
                dest.WriteString(_store.Address.Country.Id);
                dest.WriteInt(_store.Address.Country.Identifier);
                dest.WriteString(_store.Address.Country.Iso2);
                dest.WriteString(_store.Address.Country.Iso3);
                dest.WriteString(_store.Address.Country.Name);
                dest.WriteInt(_store.Address.Country.IsChanged ? 1 : 0);
                dest.WriteString(_store.Address.Country.LastUpdated.ToString());

            }
            else
            {
                dest.WriteInt(0);
            }
        }


		/// <summary>
		/// ExportField publishes this method's result as the static CREATOR field that Android's
		/// parcel machinery looks up to unmarshal the class.
		/// </summary>
		[Java.Interop.ExportField("CREATOR")]
		public static GenericParcelableCreator<StoreParcelable> GetCreator()
		{
			return _creator;
		}
	}


	/// <summary>
	/// Adapts a delegate to IParcelableCreator: CreateFromParcel forwards the parcel to the
	/// delegate, and NewArray allocates a typed array of the requested length with null entries.
	/// </summary>
	public sealed class GenericParcelableCreator<T> : Java.Lang.Object, IParcelableCreator where T : Java.Lang.Object, new()
	{
		private readonly Func<Parcel, T> _createFunc;

		public GenericParcelableCreator(Func<Parcel, T> createFromParcelFunc)
		{
			_createFunc = createFromParcelFunc;
		}

		public Java.Lang.Object CreateFromParcel(Parcel source)
		{
			return _createFunc(source);
		}

		public Java.Lang.Object[] NewArray(int size)
		{
			// A T[] can be returned as Java.Lang.Object[] through array covariance, since T
			// derives from Java.Lang.Object.
			return new T[size];
		}
	}
}

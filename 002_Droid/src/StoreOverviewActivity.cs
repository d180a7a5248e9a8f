// A store's details, editable when the caller allows it, with its tags; saves the store when the caller asks it to (the caller then
// refreshes, result 2), else hands the store back to the store lists.
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
	[Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon")]
	public class StoreOverviewActivity : AppCompatActivity
	{
		Store _store;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.store_overview);

			// The store comes from the parcelable extra first and falls back to the application's
			// StoreToChange; one of the two must be there, because the next lines read it without
			// a null check.
			_store = (Intent.GetParcelableExtra(Application.Constants.PARAM_STORE_PARCELABLE) as StoreParcelable)?.Store ?? Application.TheApplication.StoreToChange;
			bool editable = Intent.GetBooleanExtra(Application.Constants.PARAM_ENABLE_STORE_EDIT, false);
			// Address and Tags are filled in so that the fields below and the tag list can read
			// and write them without null checks.
			if (_store.Address == null)
				_store.Address = new Address2();
			if (_store.Tags == null)
				_store.Tags = new System.Collections.Generic.List<Tag>();
			Title = _store.Name;

			// Each returned EditText keeps its view so the save handler can read the edited text
			// back into the store.
			var name = Field(Resource.Id.store_name, _store.Name, editable);
			var street = Field(Resource.Id.store_street, _store.Address.Street1, editable);
			var postalCode = Field(Resource.Id.store_postal_code, _store.Address.PostalCode, editable);
			var city = Field(Resource.Id.store_city, _store.Address.City, editable);
			var phone = Field(Resource.Id.store_phone, _store.Phone, editable);
			var url = Field(Resource.Id.store_url, _store.StoreUrl, editable);

			var tags = FindViewById<Button>(Resource.Id.store_tags);
			tags.Text = StringResourceAccessor.GetString("TAGS");
			// The tags button depends on its own extra, not on editable, so a read-only store can
			// still offer its tags.
			tags.Visibility = Intent.GetBooleanExtra(Application.Constants.PARAM_ENABLE_EDITING_TAGS, false) ? Android.Views.ViewStates.Visible : Android.Views.ViewStates.Gone;
			tags.Click += (sender, e) =>
			{
				// The tag list gets the store through StoreToChange and edits its tags in place;
				// OnActivityResult clears the reference again.
				Application.TheApplication.StoreToChange = _store;
				var intent = new Intent(this, typeof(TagListActivity));
				intent.PutExtra(Application.Constants.PARAM_TAGLIST_CONTEXT, Constants.TAGLIST_CONTEXT_IMAGE_STORE_TAGS);
				StartActivityForResult(intent, Application.Constants.REQUEST_SELECT_TAGS);
			};

			var save = FindViewById<Button>(Resource.Id.store_save);
			// When editing is off, save cannot be pressed, so the only way out is back, which
			// leaves the result unset (Canceled).
			save.Enabled = editable;
			save.Click += (sender, e) =>
			{
				_store.Name = name.Text;
				_store.Address.Street1 = street.Text;
				_store.Address.PostalCode = postalCode.Text;
				_store.Address.City = city.Text;
				_store.Phone = phone.Text;
				_store.StoreUrl = url.Text;
				// The store is marked changed on every save, even if no field was edited.
				_store.IsChanged = true;
				var result = new Intent();
				result.PutExtra(Application.Constants.PARAM_STORE_ID, _store.Id);
				// There are two modes. In the first, this screen saves the store itself.
				// Identifier > 0 means a stored store, which is updated; otherwise the store is
				// added. Result 2 tells the caller to refresh. In the second mode, the edited
				// store goes back as a parcelable with Ok, and the caller decides what to do with
				// it.
				if (Intent.GetBooleanExtra(Application.Constants.PARAM_DO_SAVE_STORE_EDIT, false))
				{
					if (_store.Identifier > 0)
						CoreFacade.Instance.UpdateStore(_store);
					else
						CoreFacade.Instance.AddStore(_store);
					SetResult((Result)2, result);
				}
				else
				{
					result.PutExtra(Application.Constants.PARAM_STORE_PARCELABLE, new StoreParcelable(_store));
					SetResult(Result.Ok, result);
				}
				// SetResult must come before Finish so that the result reaches the caller.
				Finish();
			};
		}

		// The tag list changed the store's tags in place; they are kept with the store's other changes.
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			// StoreToChange is cleared whatever the tag list returned. The change flag is set only
			// on Ok with data whose param_object_changed is true.
			if (requestCode == Application.Constants.REQUEST_SELECT_TAGS)
			{
				if (resultCode == Result.Ok && data != null && data.GetBooleanExtra("param_object_changed", false))
					_store.IsChanged = true;
				Application.TheApplication.StoreToChange = null;
			}
			base.OnActivityResult(requestCode, resultCode, data);
		}

		EditText Field(int id, string value, bool editable)
		{
			var field = FindViewById<EditText>(id);
			field.Text = value;
			field.Enabled = editable;
			return field;
		}
	}
}

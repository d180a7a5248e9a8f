// A store's details, editable when the caller allows it; hands the store back to the store lists.
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;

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

			_store = (Intent.GetParcelableExtra(Application.Constants.PARAM_STORE_PARCELABLE) as StoreParcelable)?.Store ?? Application.TheApplication.StoreToChange;
			bool editable = Intent.GetBooleanExtra(Application.Constants.PARAM_ENABLE_STORE_EDIT, false);
			if (_store.Address == null)
				_store.Address = new Address2();
			Title = _store.Name;

			var name = Field(Resource.Id.store_name, _store.Name, editable);
			var street = Field(Resource.Id.store_street, _store.Address.Street1, editable);
			var postalCode = Field(Resource.Id.store_postal_code, _store.Address.PostalCode, editable);
			var city = Field(Resource.Id.store_city, _store.Address.City, editable);
			var phone = Field(Resource.Id.store_phone, _store.Phone, editable);
			var url = Field(Resource.Id.store_url, _store.StoreUrl, editable);

			var save = FindViewById<Button>(Resource.Id.store_save);
			save.Enabled = editable;
			save.Click += (sender, e) =>
			{
				_store.Name = name.Text;
				_store.Address.Street1 = street.Text;
				_store.Address.PostalCode = postalCode.Text;
				_store.Address.City = city.Text;
				_store.Phone = phone.Text;
				_store.StoreUrl = url.Text;
				_store.IsChanged = true;
				if (Intent.GetBooleanExtra(Application.Constants.PARAM_DO_SAVE_STORE_EDIT, false) && _store.Identifier > 0)
					CoreFacade.Instance.UpdateStore(_store);

				var result = new Intent();
				result.PutExtra(Application.Constants.PARAM_STORE_PARCELABLE, new StoreParcelable(_store));
				result.PutExtra(Application.Constants.PARAM_STORE_ID, _store.Id);
				SetResult(Result.Ok, result);
				Finish();
			};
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

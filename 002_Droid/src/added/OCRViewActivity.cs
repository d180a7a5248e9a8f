// The screen that shows a scanned or shared receipt (the OCR result page) and creates an expense from it.
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{
	[Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon")]
	public class OCRViewActivity : AppCompatActivity
	{
		public enum PropertyType { Amount, Date }

		WebView _webView;
		string _url;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.ocr_view);

			_url = Intent.GetStringExtra(Application.Constants.PARAM_WEBVIEW_URL);
			_webView = FindViewById<WebView>(Resource.Id.ocr_webview);
			_webView.Settings.JavaScriptEnabled = true;
			_webView.AddJavascriptInterface(new OCRScanScriptInterface(this, _webView), "INTERFACE");
			_webView.SetWebViewClient(new OCRScanWebViewClient(this));
			_webView.LoadUrl(_url);

			var create = FindViewById<Button>(Resource.Id.ocr_create_expense);
			create.Visibility = Intent.GetBooleanExtra(Application.Constants.PARAM_OCR_CREATE_NEW_RECEIPT, false) ? ViewStates.Visible : ViewStates.Gone;
			create.Click += (sender, e) =>
			{
				var intent = new Intent(this, typeof(ReceiptActivity));
				intent.PutExtra(Application.Constants.PARAM_RECEIPT_NEW, true);
				intent.PutExtra(Application.Constants.PARAM_READONLY, false);
				intent.PutExtra(Application.Constants.PARAM_ORGANIZATION_ID, CoreFacade.Instance.CurrentlySelectedOrganization?.Id);
				StartActivityForResult(intent, Application.Constants.REQUEST_ADD_EXPENSE);
			};
		}

		// The page picked another language: show it again in that language.
		public void reload(string language)
		{
			RunOnUiThread(() => _webView.LoadUrl(_url + (_url.Contains("?") ? "&" : "?") + "language=" + Uri.EscapeDataString(language)));
		}

		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			if (requestCode == Application.Constants.REQUEST_ADD_EXPENSE)
			{
				SetResult(resultCode);
				Finish();
			}
		}
	}
}

// The screen that shows a scanned or shared receipt (the OCR result page) and creates an expense from it.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;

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
			// Page script reaches this object under the name INTERFACE, so the name must match
			// what the loaded page calls.
			_webView.AddJavascriptInterface(new OCRScanScriptInterface(this, _webView), "INTERFACE");
			_webView.SetWebViewClient(new OCRScanWebViewClient(this));
			_webView.LoadUrl(_url);

			var create = FindViewById<Button>(Resource.Id.ocr_create_expense);
			// The button appears only when the caller asked for a new receipt; without the extra
			// it defaults to false and stays hidden.
			create.Visibility = Intent.GetBooleanExtra(Application.Constants.PARAM_OCR_CREATE_NEW_RECEIPT, false) ? ViewStates.Visible : ViewStates.Gone;
			// The shared document (Application.CameraPicture) becomes the receipt image of a new expense, stored and uploaded as the receipt screen saves one.
			create.Click += (sender, e) =>
			{
				var record = CoreFacade.Instance.PrepareReceiptVerification(new ExpenseRecord { DateCreated = DateTime.UtcNow }, CoreFacade.Instance.CurrentlySelectedOrganization?.Id);
				record.ReceiptVerification.Content = new List<Content> { new Content { Type = Content.AttachmentType.RECEIPT_VERIFICATION, IsCustomerCreated = true,
					ContentType = Intent.GetStringExtra(Application.Constants.PARAM_OCR_MIME_TYPE), FileName = System.IO.Path.GetFileName(_url),
					Data = Convert.ToBase64String(Application.TheApplication.CameraPicture.ImageArray) } };
				CoreFacade.Instance.AddExpenseRecord(record, true, false);
				// Ok tells the caller that an expense was added.
				SetResult(Result.Ok);
				Finish();
			};
		}

		// The page picked another language: show it again in that language.
		public void reload(string language)
		{
			// A URL that already has a query gets "&", any other gets "?": "a?x=1" with "sv"
			// becomes "a?x=1&language=sv". The WebView is driven on the UI thread.
			RunOnUiThread(() => _webView.LoadUrl(_url + (_url.Contains("?") ? "&" : "?") + "language=" + Uri.EscapeDataString(language)));
		}
	}
}

// A page shown over the whole screen (in the activity's decor view) with a spinner until it has loaded.
using Android.App;
using Android.Content;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace com.torrolix.mobile.droid
{
	public class WebViewWithSpinnerInDecoreView
	{
		readonly Context _context;
		FrameLayout _frame;

		/// <summary>
		/// The context must be an Activity, since Show adds the frame to its window's decor view.
		/// </summary>
		public WebViewWithSpinnerInDecoreView(Context context)
		{
			_context = context;
		}

		public void Show(string url)
		{
			// Closing first means a second Show replaces the shown page instead of stacking
			// another frame.
			Close();
			var webView = new WebView(_context);
			var spinner = new ProgressBar(_context) { Indeterminate = true };
			webView.SetWebViewClient(new SpinnerClient(spinner));
			_frame = new FrameLayout(_context);
			_frame.AddView(webView);
			// The spinner is added after the web view, so the FrameLayout draws it on top until
			// OnPageFinished hides it.
			_frame.AddView(spinner);
			((ViewGroup)((Activity)_context).Window.DecorView).AddView(_frame);
			webView.LoadUrl(url);
		}

		public bool InPreview() => _frame != null;

		public void Close()
		{
			// Calling Close when nothing is shown does nothing, and InPreview becomes false after
			// it.
			if (_frame == null) return;
			(_frame.Parent as ViewGroup)?.RemoveView(_frame);
			_frame = null;
		}

		class SpinnerClient : WebViewClient
		{
			readonly ProgressBar _spinner;
			public SpinnerClient(ProgressBar spinner) { _spinner = spinner; }
			public override void OnPageFinished(WebView view, string url)
			{
				_spinner.Visibility = ViewStates.Gone;
				base.OnPageFinished(view, url);
			}
		}
	}
}

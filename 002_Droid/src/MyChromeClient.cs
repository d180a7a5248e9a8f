/*
 * Shows web content in fullscreen by swapping the activity's whole content view for a black
 * FrameLayout that holds the view supplied by the WebView, and puts the original content view back
 * when the WebView asks for it to be hidden. Only one custom view is shown at a time, and the
 * saved callback is called when it goes away.
 */
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.App;
using Android.Support.V7.App;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Content;

namespace com.torrolix.mobile.droid
{
	public class MyChromeClient : WebChromeClient
	{
		protected View _contentView;
		private FrameLayout _customViewContainer;
		private AppCompatActivity _context;
		private FrameLayout.LayoutParams _layoutParameters;
		private WebChromeClient.ICustomViewCallback _customViewCallback;
		private View _customView;

		public MyChromeClient (View contentView, AppCompatActivity context)
		{
			_layoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
			_contentView = contentView;
			_context = context;
		}

		public override void OnShowCustomView (View view, WebChromeClient.ICustomViewCallback callback)
		{

			// A second request while one view is showing is turned down by telling its callback at
			// once that it is hidden.
			if (_customView != null) {
				callback.OnCustomViewHidden(); 
				return;
			}

			_contentView.Visibility = ViewStates.Gone;

			_customViewContainer = new FrameLayout(_context);
			_customViewContainer.LayoutParameters = _layoutParameters;
			_customViewContainer.SetBackgroundResource (Android.Resource.Color.Black);
			view.LayoutParameters = _layoutParameters;
			_customViewContainer.AddView(view);
			_customView = view;

			_customViewCallback = callback;
			_customViewContainer.Visibility = ViewStates.Visible;
			// Replacing the content view hides the normal layout completely until OnHideCustomView
			// restores _contentView.
			_context.SetContentView(_customViewContainer);
		}

		public override void OnHideCustomView ()
		{
			if (_customView == null) {
				return;
			}
			_contentView.Visibility = ViewStates.Visible;
			_customView.Visibility = ViewStates.Gone;
			// The view is removed from its container before it is disposed, and the reference is
			// cleared so a later show request is accepted.
			_customViewContainer.RemoveView(_customView);
			_customView.Dispose();
			_customView = null;
			_customViewContainer.Visibility = ViewStates.Gone;
			// Tells the WebView that fullscreen has ended, and only then puts the original layout
			// back.
			_customViewCallback.OnCustomViewHidden();
			_contentView.Visibility = ViewStates.Visible;
			_context.SetContentView(_contentView);
		}
	}
}

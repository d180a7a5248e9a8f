/*
 * Provides a WebView subclass with five constructor overloads matching the base class, so it can
 * be created in code or inflated from layout XML. Its input-connection override defers to WebView.
 */
using Java.Interop;
using Android.Webkit;
using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views.InputMethods;
namespace com.torrolix.mobile.droid
{
    public class LoginWebView: WebView
    {
		public LoginWebView (Context context, IAttributeSet attrs, int defStyleAttr) : base (context, attrs, defStyleAttr)
		{
		}

		public LoginWebView (Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base (context, attrs, defStyleAttr, defStyleRes)
		{
		}

		public LoginWebView (Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base (context, attrs, defStyleAttr, privateBrowsing)
		{
		}

		public LoginWebView (Context context) : base (context)
		{
		}

		public LoginWebView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}


        /// <summary>
        /// Returns the base connection unchanged, so keyboard input behaves as in a plain WebView.
        /// </summary>
        public override IInputConnection OnCreateInputConnection(EditorInfo outAttrs)
        {
            return base.OnCreateInputConnection(outAttrs);
        }        
    }
}

/*
 * Base for the dialog wrappers. It defines the OK/CANCEL result and event args carrying the
 * result, a dirty flag and the caller's ViewTag. It also defines the listener delegate through
 * which subclasses report results.
 */
using System;
using Android.Support.V4;
using Android.Support;
using Android.Support.V4.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Util;
using Android.Views.InputMethods;
using Android.Text;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid.dialogs
{
	public class DialogBase : Android.Support.V4.App.DialogFragment
	{
		public enum DialogResult
		{
			OK,
			CANCEL
		};
		public class EventArgsBase : EventArgs
		{
			protected DialogResult _result;
			protected bool _dirty;
			protected ViewTag _tag;
			public DialogResult Result { get { return _result; } set { _result = value; } }
			public bool Dirty { get { return _dirty; } set { _dirty = value; } }
			public ViewTag Tag { get { return _tag; } set { _tag = value; } }
		}


		public delegate void OnResultListener(object sender, EventArgs EventArgs);
		protected int _resourceid;
		protected OnResultListener _listener;

		/// <summary>
		/// Does nothing when no listener has been set. Subclasses call this to report a result with
		/// themselves as the sender.
		/// </summary>
		protected void notifyListener(EventArgs args)
		{
			if (_listener != null)
			{
				_listener(this, args);
			}
		}

		public int Resourceid { get { return _resourceid; } set { _resourceid = value; } }
		/// <summary>
		/// Hides the inherited Dispose and forwards to it.
		/// </summary>
		new public void Dispose()
		{
			base.Dispose();
		}

		public DialogBase(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}

		public DialogBase()
		{
		}

		/// <summary>
		/// Hides the inherited Handle, so reads through a DialogBase reference give IntPtr.Zero.
		/// </summary>
		public new IntPtr Handle { get { return IntPtr.Zero; } }
	}
}

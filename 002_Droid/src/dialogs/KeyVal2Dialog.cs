/*
 * Wraps DialogKeyVal2Fragment so callers can open the two-field dialog through a DialogBase
 * subclass. Show builds the fragment and shows it on the given transaction, and OnDestroy
 * dismisses and disposes it.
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
	public class KeyVal2Dialog : DialogBase
	{
		protected DialogKeyVal2Fragment _dlg = null;
		protected ViewTag _tag;
		public KeyVal2Dialog(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}
		public KeyVal2Dialog()
		{
		}
		public void Show(FragmentTransaction transaction, Bundle args, ViewTag tag, OnResultListener listener, bool value1_numeric = false, bool value2_numeric = false)
		{
			// Results come from the inner fragment calling the listener directly, so the sender is
			// the DialogKeyVal2Fragment rather than this wrapper.
			_dlg = DialogKeyVal2Fragment.NewInstance(args, tag, listener, value1_numeric, value2_numeric);
			_listener = listener;
			_dlg.Show(transaction, null);
			_tag = tag;
		}

		public override void OnDestroy()
		{
			_dlg.Dismiss();
			_dlg.Dispose();
			base.OnDestroy();
		}
	}
}

/*
 * Wraps DialogKeyValFragment so callers can open the single-field dialog, with its input mode,
 * hint and validator, through a DialogBase subclass. Show creates and shows the fragment, and
 * OnDestroy dismisses and disposes it.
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
	public class KeyValDialog2 : DialogBase
	{
		protected DialogKeyValFragment _dlg = null;
		protected ViewTag _tag;
		public KeyValDialog2(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}
		public KeyValDialog2()
		{
		}
		public void Show(FragmentTransaction transaction, Bundle args, ViewTag tag, OnResultListener listener, bool numeric = false, bool password = false, bool phone = false, string hint = "", DialogHelper.Validator validator = null)
		{
			// The listener is handed to the inner fragment, which invokes it itself, so results
			// arrive with the DialogKeyValFragment as the sender.
			_dlg = DialogKeyValFragment.NewInstance(args, tag, listener, numeric, password, phone, hint, validator);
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

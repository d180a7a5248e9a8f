/*
 * Wraps a date picker fragment so callers can pick a date and get it back through the shared
 * dialog result listener. Show parses the starting date from the bundle and creates the picker
 * with this object as its show listener. The picker's date-set callback becomes a DateEventArgs
 * carrying the tag passed to Show. OnShow tints the dialog buttons with the selected
 * organization's accent color.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Util;
using Android.Views.InputMethods;
using Android.Text;
using System.Diagnostics;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;
using Android.Graphics;
using Android.Runtime;
using Android.Support.V4.App;

namespace com.torrolix.mobile.droid.dialogs
{

	public class DateDialog : DialogBase, IDialogInterfaceOnShowListener
	{
		protected DatePickerDialogFragment _dlg = null;
		protected DateTime _dt;
		protected ViewTag _tag;
		public DateDialog(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}
		public DateDialog()
		{
		}
		public void Show(Android.Support.V4.App.FragmentTransaction transaction, Android.App.Activity context, Bundle args, OnResultListener listener, ViewTag tag)
		{
			// DateTime.Parse throws if "param_value" is missing or is not a parseable date.
			_dt = DateTime.Parse(args.GetString("param_value"));
			// Passing this as the show listener lets OnShow tint the picker's buttons.
			_dlg = new DatePickerDialogFragment(context, _dt, OnSetDataListener, this);
			_listener = listener;
			_dlg.Show(transaction, null);
			// _tag is read only when a date is set, which happens after Show returns.
			_tag = tag;
		}

		public class DateEventArgs : EventArgsBase
		{
			protected DateTime _date;
			public DateEventArgs(DialogResult result, DateTime value, bool dirty, ViewTag tag)
			{
				_date = value;
				Dirty = dirty;
				Result = result;
				Tag = tag;
			}
			public DateTime Date
			{
				get { return _date; }
				set { _date = value; }
			}
		}

		public override void OnDestroy()
		{
			_dlg.Dismiss();
			_dlg.Dispose();
			base.OnDestroy();
		}

		private void OnSetDataListener(Object sender, DatePickerDialog.DateSetEventArgs args)
		{
			// Android months are zero-based, so MonthOfYear 0 with DayOfMonth 5 gives 5 January.
			_dt = new DateTime(args.Year, args.MonthOfYear + 1, args.DayOfMonth);
			// A picked date is always reported as OK and dirty, even when it equals the starting
			// date.
			notifyListener(new DateDialog.DateEventArgs(DialogResult.OK, _dt, true, _tag));
		}

		public void OnShow(IDialogInterface dialog)
		{
			if (dialog is AlertDialog && CoreFacade.Instance.CurrentlySelectedOrganization != null && CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
			{
				// Color.ParseColor throws on a malformed color string. The catch leaves the
				// default button colors in that case.
				try
				{
					Color color = Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor);
					((dialog as AlertDialog).GetButton((int)DialogButtonType.Positive) as Button).SetTextColor(color);
					((dialog as AlertDialog).GetButton((int)DialogButtonType.Negative) as Button).SetTextColor(color);
				}
				catch { }
			}
		}
	}
}

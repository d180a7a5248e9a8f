/*
 * Hosts a platform DatePickerDialog inside a support DialogFragment. It forwards the picker's
 * date-set event to a caller-supplied delegate, with this fragment as the sender. The date,
 * context, delegate and optional show listener come in through the constructor and are used when
 * the framework calls OnCreateDialog.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;
using Android.Util;
using static Android.Resource;
using Android.Support.V4.App;
using Android.Support;

namespace com.torrolix.mobile.droid.dialogs
{
	public class DatePickerDialogFragment : Android.Support.V4.App.DialogFragment
	{
		private readonly Context _context;
		private DateTime _date;
		public delegate void OnSetDataListener(Object sender, DatePickerDialog.DateSetEventArgs args);
		/// <summary>
		/// Null until OnCreateDialog has run.
		/// </summary>
		public DatePickerDialog DatePicker
		{
			get { return _datePicker; }
			set { _datePicker = value; }
		}
		protected DatePickerDialog _datePicker;
		protected OnSetDataListener _listener;
		protected DatePickerDialog _dlg;
		protected IDialogInterfaceOnShowListener _onShowListener;

		public override void OnDestroy()
		{
			_dlg.Dismiss();
			_dlg.Dispose();
			base.OnDestroy();
		}


		/// <summary>
		/// Instances created this way start at today and have no delegate, so picked dates are not
		/// forwarded.
		/// </summary>
		public DatePickerDialogFragment ()
		{
			_date = DateTime.Today;
		}

		public DatePickerDialogFragment (IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
			_date = DateTime.Today;
		}

		public DatePickerDialogFragment (Context context, DateTime date, OnSetDataListener listener, IDialogInterfaceOnShowListener onShowListener = null)
        {
			_context = context;
			_date = date;
			_listener = listener;
			_onShowListener = onShowListener;
		}
		public override Dialog OnCreateDialog(Bundle savedState)
		{
			// When no context was given, the hosting Activity is used. DateTime months are
			// one-based and the picker's are zero-based, so 15 March passes month 2.
			_datePicker = _dlg = new DatePickerDialog(_context ?? Activity, HandleDateSet, _date.Year, _date.Month - 1, _date.Day);
			_dlg.SetOnShowListener(_onShowListener);
			return _dlg;
		}

		private void HandleDateSet(Object sender, DatePickerDialog.DateSetEventArgs e)
		{
			_listener?.Invoke(this, e);
		}
	}
}

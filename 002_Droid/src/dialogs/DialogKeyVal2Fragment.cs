/*
 * Shows an alert dialog with two labelled edit fields and reports the outcome to a
 * DialogBase.OnResultListener. NewInstance stores the bundle, tag, listener and numeric flags in
 * fields. OnCreateDialog reads the title, labels and starting values from the bundle, and
 * AfterEdit tracks both field values and whether the user changed them. OK reports both values
 * with the dirty flag and tag; Cancel, back-out and dismissal each report a bare CANCEL. OnShow
 * colors the buttons and opens the soft keyboard on the first field.
 */
using System;
using Android.App;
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
using System.Diagnostics;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;
using Android.Graphics;

namespace com.torrolix.mobile.droid.dialogs
{
	public class DialogKeyVal2Fragment : Android.Support.V4.App.DialogFragment, IDialogInterfaceOnShowListener
	{
		protected string _value1;
		protected string _value2;
		protected bool _dirty;
		protected bool _value1HasBeenPopulated;
		protected bool _value2HasBeenPopulated;
		protected Dialog _dlg;
		protected ViewTag _tag;
		protected Bundle _args;
		protected bool _value2_numeric;
		protected bool _value1_numeric;
		protected View _kbdView;
		protected DialogBase.OnResultListener _listener;

		~DialogKeyVal2Fragment()
		{
			Utilities.WriteLine("Killing DialogKeyVal2Fragment");
		}
		public DialogKeyVal2Fragment(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}
		public DialogKeyVal2Fragment()
		{
		}
		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}
		/// <summary>
		/// Configuration lives only in fields, not in fragment arguments, so an instance built by
		/// the parameterless constructor has no bundle or listener.
		/// </summary>
		public static DialogKeyVal2Fragment NewInstance(Bundle args, ViewTag tag, DialogBase.OnResultListener listener, bool value1_numeric = false, bool value2_numeric = false)
		{
			var fragment = new DialogKeyVal2Fragment() { _tag = tag, _args = args, _listener = listener, _value2_numeric = value2_numeric, _value1_numeric = value1_numeric };
			return fragment;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var builder = new AlertDialog.Builder(Activity);
			View view = Activity.LayoutInflater.Inflate(com.torrolix.mobile.droid.Resource.Layout.dialog_keyvalue2, null);

			builder.SetView(view);
			string value = _args.GetString("param_value");

			builder.SetTitle(_args.GetString("param_title"));
			(view.FindViewById(com.torrolix.mobile.droid.Resource.Id.dialog_key2edit_label) as TextView).SetText(_args.GetString("param_label"), TextView.BufferType.Normal);
			(view.FindViewById(com.torrolix.mobile.droid.Resource.Id.dialog_key2edit_label2) as TextView).SetText(_args.GetString("param_label2"), TextView.BufferType.Normal);
			var textview = (view.FindViewById(com.torrolix.mobile.droid.Resource.Id.dialog_key2edit_edit1) as EditText);
			if (_value1_numeric)
			{
				// Numeric fields accept digits with a decimal point and a leading sign.
				textview.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal | InputTypes.NumberFlagSigned;
			}
			else
			{
				textview.InputType = InputTypes.TextFlagCapSentences | InputTypes.ClassText;
			}
			// The handler is attached before SetText so the initial text also passes through
			// AfterEdit. AfterEdit records it as the field's value without marking the dialog
			// dirty.
			textview.AfterTextChanged += AfterEdit;
			textview.SetText(value, TextView.BufferType.Normal);
			if (value != null)
			{
				// Places the cursor after the existing text.
				textview.SetSelection(value.Length);
			}
			// The first field is the one the keyboard is later shown for.
			_kbdView = textview;

			var edit = (view.FindViewById(com.torrolix.mobile.droid.Resource.Id.dialog_key2edit_edit2) as EditText);
			if (_value2_numeric)
			{
				edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal | InputTypes.NumberFlagSigned;
			}
			else
			{
				edit.InputType = InputTypes.TextFlagCapSentences | InputTypes.ClassText;
			}
			edit.AfterTextChanged += AfterEdit;
			edit.SetText(_args.GetString("param_value2"), TextView.BufferType.Normal);

			builder.SetNegativeButton(StringResourceAccessor.GetString("CANCEL"), CancelClicked);
			builder.SetPositiveButton(StringResourceAccessor.GetString("OK"), OkClicked);
			_dlg = builder.Create();
			// The buttons exist only once the dialog is shown, so coloring them happens in OnShow.
			_dlg.SetOnShowListener(this);

			return _dlg;
		}

		public void OnShow(IDialogInterface dlg)
		{
			if (CoreFacade.Instance.CurrentlySelectedOrganization != null && CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
			{
				try
				{
					((_dlg as AlertDialog).GetButton((int)DialogButtonType.Positive) as Button).SetTextColor(Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor));
					((_dlg as AlertDialog).GetButton((int)DialogButtonType.Negative) as Button).SetTextColor(Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor));
				}
				catch { }
			}

			// The half-second delay gives the dialog window time to appear before the keyboard is
			// requested. Activity is checked because the fragment may have been detached by then,
			// and any failure is ignored.
			_kbdView.PostDelayed(()=> 
			{
				if(Activity != null)
				{
					try
					{
						InputMethodManager inputMethodManager = Activity.GetSystemService(Context.InputMethodService) as InputMethodManager;
						inputMethodManager.ShowSoftInput(_kbdView, ShowFlags.Implicit);
					}
					catch
					{
					}
				}
			},500);
		}

		public override void OnDestroy()
		{
			// Clears the show listener so the dialog no longer refers back to this fragment, then
			// releases the dialog; _dlg is null afterwards.
			_dlg.SetOnShowListener(null);
			_dlg.Dismiss();
			_dlg.Dispose();
			_dlg = null;
			base.OnDestroy();
		}

		/// <summary>
		/// Sends a CANCEL without values on every dismissal. The listener is invoked unchecked, so
		/// NewInstance must be given a non-null listener.
		/// </summary>
		public override void OnDismiss(IDialogInterface dialog)
		{
			_listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
			base.OnDismiss(dialog);
		}

		public override void OnCancel(IDialogInterface dialog)
		{
			_listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
			base.OnCancel(dialog);
		}

		private void OkClicked(object sender, DialogClickEventArgs e)
		{
			// The values are the last text AfterEdit saw for each field. Dirty is true only if a
			// field changed after its initial fill.
			_listener(this, new KeyValEventArgs(DialogBase.DialogResult.OK, _value1, _value2, _dirty, _tag));
		}
		private void CancelClicked(object sender, DialogClickEventArgs e)
		{
			_listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
		}

		private void AfterEdit(object sender, AfterTextChangedEventArgs e)
		{
			View view = sender as View;
			if (view.Id == com.torrolix.mobile.droid.Resource.Id.dialog_key2edit_edit1)
			{
				_value1 = e.Editable.ToString();
			}
			else
			{
				_value2 = e.Editable.ToString();
			}

			// The first text event per field comes from the programmatic SetText and only marks
			// that field populated; any later event on either field sets _dirty. Example: starting
			// with "Rent" and "100", both fills set their flags. Typing "0" in the second field
			// then gives _value2 "1000" and _dirty true.
			if (view.Id == com.torrolix.mobile.droid.Resource.Id.dialog_key2edit_edit1 && !_value1HasBeenPopulated)
			{
				_value1HasBeenPopulated = true;
			}
			else if (view.Id == com.torrolix.mobile.droid.Resource.Id.dialog_key2edit_edit2 && !_value2HasBeenPopulated)
			{
				_value2HasBeenPopulated = true;
			}
			else
			{
				_dirty = true;
			}
		}

		public class KeyValEventArgs : DialogBase.EventArgsBase
		{
			protected string _value1;
			protected string _value2;
			public KeyValEventArgs(DialogBase.DialogResult result, string value1, string value2, bool dirty, ViewTag tag)
			{
				_value1 = value1;
				_value2 = value2;
				Result = result;
				Dirty = dirty;
				Tag = tag;
			}
			/// <summary>
			/// Leaves both values and the tag null and dirty false; every cancel path uses this
			/// constructor.
			/// </summary>
			public KeyValEventArgs(DialogBase.DialogResult result)
			{
				Result = result;
			}
			public string Value1 { get { return _value1; } set { _value1 = value; } }
			public string Value2 { get { return _value2; } set { _value2 = value; } }

		}
	}
}

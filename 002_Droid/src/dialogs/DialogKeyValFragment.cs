/*
 * Shows an alert dialog with one edit field and an optional validator, reporting the result to a
 * DialogBase.OnResultListener. NewInstance stores the bundle, tag, listener, input mode, hint and
 * validator in fields, and OnCreateDialog builds the view with a hidden validation message. OnShow
 * captures the OK button and validates the starting value. Each edit in AfterEdit re-validates: a
 * failure shows the message and disables OK, a success restores it. OK validates once more and
 * normalizes IBAN input before reporting the value with the dirty flag and tag; the other exits
 * report a bare CANCEL.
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
using System.Text.RegularExpressions;

namespace com.torrolix.mobile.droid.dialogs
{
	public class DialogKeyValFragment : Android.Support.V4.App.DialogFragment, IDialogInterfaceOnShowListener
	{
		protected string _value;
		protected bool _dirty;
		protected bool _hasBeenPopulated;
		protected Dialog _dlg;
		protected ViewTag _tag;
		protected Bundle _args;
		protected bool _numeric;
		protected bool _phone;
		protected bool _password;
		protected string _hint;
		protected View _kbdView;
		protected TextView _validationTV;
		protected DialogBase.OnResultListener _listener;
		protected DialogHelper.Validator _validator;
		protected Button _okButton;

		public DialogKeyValFragment(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}
		public DialogKeyValFragment()
		{
		}
		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}
		/// <summary>
		/// All settings are kept in fields rather than fragment arguments, so a framework-recreated
		/// instance has none of them.
		/// </summary>
		public static DialogKeyValFragment NewInstance(Bundle args, ViewTag tag, DialogBase.OnResultListener listener, bool numeric = false, bool password = false, bool phone = false, string hint = "", DialogHelper.Validator validator = null)
		{
			var fragment = new DialogKeyValFragment() { _tag = tag, _args = args, _listener = listener, _numeric = numeric, _password = password, _phone = phone, _hint = hint, _validator = validator };
			return fragment;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var builder = new AlertDialog.Builder(Activity);
			View view = Activity.LayoutInflater.Inflate(com.torrolix.mobile.droid.Resource.Layout.dialog_keyvalue, null);
			string value = _args.GetString("param_value");
			_value = value;
			builder.SetView(view);
			builder.SetTitle(_args.GetString("param_title"));

			var edit = (EditText)view.FindViewById(com.torrolix.mobile.droid.Resource.Id.dialog_keyedit_edit);
			
			// Only one input mode applies. Numeric takes precedence over password, and password
			// over phone; otherwise the field takes plain text with sentence capitalization.
			if (this._numeric)
			{
				edit.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal | InputTypes.NumberFlagSigned;
			}
			else if(this._password)
			{
				edit.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword;
			}
            else if(this._phone)
            {
                edit.InputType = InputTypes.ClassPhone;
            }
			else
			{
				edit.InputType = InputTypes.TextFlagCapSentences | InputTypes.ClassText;
			}

			// Attached before SetText so the starting value runs through AfterEdit, which
			// validates it and marks the field populated rather than dirty. At that point
			// _okButton is still null, so only the message is updated.
			edit.AfterTextChanged += AfterEdit;
			edit.SetText(value, TextView.BufferType.Normal);
			if (value != null)
			{
				edit.SetSelection(value.Length);
			}

			edit.Hint = _hint;
			_kbdView = edit;

			var validationTV = (TextView)view.FindViewById(com.torrolix.mobile.droid.Resource.Id.validationtext);
			validationTV.Visibility = ViewStates.Gone;
			_validationTV = validationTV;

			builder.SetNegativeButton(StringResourceAccessor.GetString("CANCEL"), CancelClicked);
			builder.SetPositiveButton(StringResourceAccessor.GetString("OK"), OkClicked);
			_dlg = builder.Create();

            _dlg.SetOnShowListener(this);
			return _dlg;
		}

		public override void OnDestroy()
		{
			_dlg.SetOnShowListener(null);
			_dlg.Dismiss();
			_dlg.Dispose();
			_dlg = null;
			base.OnDestroy();
		}

		/// <summary>
		/// An empty text is replaced by the generic VALIDATION_FAILED string, so a validator may
		/// fail without giving a message. The text is always red, and visibility comes from the
		/// caller. The success path passes "" with Gone, which sets the fallback text but keeps it
		/// hidden.
		/// </summary>
		internal void UpdateValidationText(string text, ViewStates viewState)
		{
			if (_validationTV == null)
				return;
			if (text.Length > 0)
				_validationTV.SetText(text, TextView.BufferType.Normal);
	        else
				_validationTV.SetText(StringResourceAccessor.GetString("VALIDATION_FAILED"), TextView.BufferType.Normal);
			_validationTV.SetTextColor(Android.Graphics.Color.Red);
			_validationTV.Visibility = viewState;
		}

		public void OnShow(IDialogInterface dlg)
		{
			// The OK button exists only once the dialog is shown, so it is captured here for
			// AfterEdit to enable and disable.
			_okButton = (_dlg as AlertDialog).GetButton((int)DialogButtonType.Positive);

			if (_validator != null)
			{
				string validationMessage;
				// A failing starting value leaves OK disabled until an edit passes validation.
				if (!_validator.validate(_value, out validationMessage))
				{
					_okButton.Enabled = false;
					UpdateValidationText(validationMessage, ViewStates.Visible);
				}
				else
				{
					UpdateValidationText("", ViewStates.Gone);
				}
			}
			else
			{
				UpdateValidationText("", ViewStates.Gone);
			}
			if (CoreFacade.Instance.CurrentlySelectedOrganization != null && CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
			{
				try
				{
					// A disabled OK keeps its default color; AfterEdit applies the accent color
					// when it re-enables the button.
					if(_okButton.Enabled)
                    	_okButton.SetTextColor(Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor));
					((_dlg as AlertDialog).GetButton((int)DialogButtonType.Negative) as Button).SetTextColor(Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor));
				}
				catch { }
			}
			// The delay gives the dialog window time to appear before the keyboard is requested.
			// Activity is checked because the fragment may be detached by then, and any failure is
			// ignored.
			_kbdView.PostDelayed(() => 
			{
				if (Activity != null)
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

		public override void OnDismiss(IDialogInterface dialog)
		{
			// Sends a CANCEL without a value on every dismissal. The listener is called unchecked
			// and must be non-null.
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
			if (_validator != null)
			{
				string errorMessage;
				// On failure the reason is shown in an alert and this click reports no result. An
				// IBAN that passes with an empty message is reduced to its letters and digits in
				// upper case, so " de89 3704-0044" becomes "DE8937040044".
				if (!_validator.validate(_value, out errorMessage))
				{
					new Helpers.Alert(errorMessage, StringResourceAccessor.GetString("VALIDATION_FAILED"), Activity);
					return;
				}
				else if (_validator is IBANValidator && errorMessage == "")
			    {
					/// whitespaces should be removed, all iban chars should be upper case
					_value = Regex.Replace(_value.Trim(), "[^a-zA-Z0-9]", "").ToUpper();
				}
			}
			// Reports the last value AfterEdit saw, or the normalized IBAN. Dirty is true only if
			// the text changed after its initial fill.
			_listener(this, new KeyValEventArgs(DialogBase.DialogResult.OK, _value, _dirty, _tag));
		}
		private void CancelClicked(object sender, DialogClickEventArgs e)
		{
			_listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
		}

		private void AfterEdit(object sender, AfterTextChangedEventArgs e)
		{
			_value = e.Editable.ToString();
			if (_validator != null)
			{
				string validationMessage;
				// An invalid value shows its message, greys out and disables OK, and returns
				// early. It therefore neither sets _dirty nor uses up the populated flag: if the
				// starting value fails, the first valid edit only marks the field populated.
				if (!_validator.validate(_value, out validationMessage))
				{
					UpdateValidationText(validationMessage, ViewStates.Visible);
					if (_okButton != null)
					{
						_okButton.Enabled = false;
						_okButton.SetTextColor(Color.LightGray);
					}
					return;				
				}
				else
				{
					UpdateValidationText("", ViewStates.Gone);
				}
			}
			else
			{
				UpdateValidationText("", ViewStates.Gone);
			}
			// Reaching this point means the value is valid, so a previously disabled OK is
			// re-enabled and gets the accent color back.
			if (_okButton != null && !_okButton.Enabled)
			{
				if (CoreFacade.Instance.CurrentlySelectedOrganization != null && CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
				{
					try
					{
						_okButton.SetTextColor(Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor));
					}
					catch { }
				}
				_okButton.Enabled = true;
			}
			if (_numeric)
			{
				if (_value.Length == 0)
				{
					_value = "";
				}
			}
			// The first passing text event comes from the initial SetText; every later one marks
			// the dialog dirty.
			if (!_hasBeenPopulated)
			{
				_hasBeenPopulated = true;
			}
			else
			{
				_dirty = true;
			}
		}

		public class KeyValEventArgs : DialogBase.EventArgsBase
		{
			protected string _value;
			public KeyValEventArgs(DialogBase.DialogResult result, string value, bool dirty, ViewTag tag)
			{
				_value = value;
				Result = result;
				Dirty = dirty;
				Tag = tag;
			}
			public KeyValEventArgs(DialogBase.DialogResult result)
			{
				Result = result;
			}
			public string Value { get { return _value; } set { _value = value; } }

		}		
	}
}

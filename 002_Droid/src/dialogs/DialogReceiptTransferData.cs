/*
 * Shows a dialog with an email field and a message field, lets the user type an address or pick
 * one from the contacts provider, and reports the outcome to a listener delegate as
 * KeyValEventArgs. OnCreateDialog fills both fields from the argument bundle and hooks AfterEdit
 * to them, which keeps _email, _message and the dirty flag current. The people icon starts a pick
 * activity with request code 8, and OnActivityResult writes the chosen address back into the email
 * field. Text and flags are saved in the Bundle, while the listener and view tag are kept on the
 * application object and read back in OnCreate. OK reports the values; the cancel button, cancel
 * and dismiss report CANCEL, and OnDismiss also runs after a button closes the dialog.
 */
using System;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Provider;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Database;
using System.Collections.Generic;
using Android.Views.InputMethods;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid.dialogs
{
    public class DialogReceiptTransferData : DialogFragment, IDialogInterfaceOnShowListener, View.IOnClickListener
    {
        /// <summary>
        /// Current text of the email field, which is also overwritten by an address picked from
        /// contacts; sent as Value1 on OK.
        /// </summary>
        protected string _email;
        /// <summary>
        /// Current text of the message field, sent as Value2 on OK.
        /// </summary>
        protected string _message;
        protected bool _dirty;
        /// <summary>
        /// The first AfterTextChanged for each field comes from the initial SetText, so these flags
        /// let AfterEdit skip that call without marking the dialog dirty.
        /// </summary>
        protected bool _value1HasBeenPopulated;
        protected bool _value2HasBeenPopulated;
        protected Android.App.Dialog _dlg;
        protected ViewTag _tag;
        protected Bundle _args;
        /// <summary>
        /// View that receives the soft keyboard when the dialog is shown; set to the email field.
        /// </summary>
        protected View _kbdView;
        protected EditText _etEmail;
        /// <summary>
        /// True when some activity resolves an email-typed contact pick, which decides both the
        /// pick intent and how OnActivityResult reads the result.
        /// </summary>
        protected bool _hasPickEmailActivity;
        protected DialogBase.OnResultListener _listener;

        public DialogReceiptTransferData() { }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Only runs on recreation; a fresh instance gets its fields from NewInstance instead.
            if (savedInstanceState != null)
            {
                // The tag and listener are not written to the Bundle; OnSaveInstanceState stores
                // them on the application object, so they are read back from there.
                _tag = (Application.TheApplication).SavedViewTag;
                _args = savedInstanceState.GetBundle("Arguments");
                _email = savedInstanceState.GetString("Email", "");
                _message = savedInstanceState.GetString("Message", "");
                // The default is the field's current value, which is false on a newly constructed
                // instance.
                _dirty = savedInstanceState.GetBoolean("Dirty", _dirty);
                _value1HasBeenPopulated = savedInstanceState.GetBoolean("Value1Populated", false);
                _value2HasBeenPopulated = savedInstanceState.GetBoolean("Value2Populated", false);

                _listener = (Application.TheApplication).SavedDialogListener;
            }
        }

        public static DialogReceiptTransferData NewInstance(Bundle args,
                                                             ViewTag tag,
                                                             DialogBase.OnResultListener listener)
        {
            // Fields are set directly rather than through Arguments, so they survive recreation
            // only through OnSaveInstanceState and OnCreate.
            return new DialogReceiptTransferData() { _tag = tag, _args = args, _listener = listener };
        }

        public override Android.App.Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            Helpers.CreateGAScreenView((Activity.ApplicationContext as Application).GATracker, "HandoverReceipt");
            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

            View view = Activity.LayoutInflater.Inflate(Resource.Layout.dialog_receipt_transfer_data, null);

            builder.SetView(view);

            // Initial email text; may be null, which the selection call below guards against.
            string val1 = _args.GetString("param_value");

            builder.SetTitle(_args.GetString("param_title"));
            (view.FindViewById(Resource.Id.dialog_label1) as TextView).SetText(_args.GetString("param_label"), TextView.BufferType.Normal);
            (view.FindViewById(Resource.Id.dialog_label2) as TextView).SetText(_args.GetString("param_label2"), TextView.BufferType.Normal);

            _etEmail = view.FindViewById(Resource.Id.editValue1) as EditText;
            _etEmail.AfterTextChanged += AfterEdit;
            // This SetText fires AfterEdit once, which only sets _value1HasBeenPopulated and
            // leaves _dirty unchanged.
            _etEmail.SetText(val1, TextView.BufferType.Normal);
            if (val1 != null)
                _etEmail.SetSelection(val1.Length);

            _kbdView = _etEmail;

            EditText et2 = view.FindViewById(Resource.Id.editValue2) as EditText;
            et2.AfterTextChanged += AfterEdit;
            // Fires AfterEdit for the message field the same way, consuming its populated flag.
            et2.SetText(_args.GetString("param_value2"), TextView.BufferType.Normal);

            ImageView peopleIV = view.FindViewById<ImageView>(Resource.Id.people_icon);
            peopleIV.SetOnClickListener(this);

            // Asks the package manager which activities can pick a contact email row; the answer
            // is stored for OnClick and OnActivityResult rather than used for this intent.
            Intent intent = new Intent(Intent.ActionPick, ContactsContract.Contacts.ContentUri);
            intent.SetType(ContactsContract.CommonDataKinds.Email.ContentType);

            IList<ResolveInfo> list = Activity.PackageManager.QueryIntentActivities(intent, PackageInfoFlags.Activities);

            if (list.Count > 0)
            {
                _hasPickEmailActivity = true;
            }

            builder.SetNegativeButton(StringResourceAccessor.GetString("CANCEL"), CancelClicked);
            builder.SetPositiveButton(StringResourceAccessor.GetString("OK"), OkClicked);

            _dlg = builder.Create();

            // OnShow opens the soft keyboard once the dialog is visible.
            _dlg.SetOnShowListener(this);
            return _dlg;
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);

            // The tag and listener are not Bundle values, so they go on the application object
            // below; the remaining state goes in the Bundle under the keys OnCreate reads.
            outState.PutBundle("Arguments", _args);

            outState.PutString("Email", _email);
            outState.PutString("Message", _message);
            outState.PutBoolean("Dirty", _dirty);
            outState.PutBoolean("Value1Populated", _value1HasBeenPopulated);
            outState.PutBoolean("Value2Populated", _value2HasBeenPopulated);

            // Sets an application-wide flag alongside the parked listener and tag.
            Application.TheApplication.HasSavedStateForTransferReceiptDataDlg = true;
            Application.TheApplication.SavedDialogListener = _listener;
            Application.TheApplication.SavedViewTag = _tag;
        }

        public void OnShow(IDialogInterface dlg)
        {
            // The keyboard request is delayed by 500 ms; by then the fragment may be detached, so
            // Activity is checked, and any exception from the input method service is ignored.
            _kbdView.PostDelayed(() =>
            {
                if (Activity != null)
                {
                    try
                    {
                        (Activity.GetSystemService(Context.InputMethodService) as InputMethodManager).ShowSoftInput(_kbdView, ShowFlags.Implicit);
                    }
                    catch { }
                }
            },
            500);
            
        }

        /// <summary>
        /// Relies on OnCreateDialog having set _dlg; the show listener is cleared before the dialog
        /// is dismissed and disposed.
        /// </summary>
        public override void OnDestroy()
        {
            _dlg.SetOnShowListener(null);
            _dlg.Dismiss();
            _dlg.Dispose();

            base.OnDestroy();
        }

        public override void OnDismiss(IDialogInterface dialog)
        {
            // Also runs after OK, because the button closes the dialog, so a listener can receive
            // OK followed by CANCEL.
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
            // Sends the latest text of both fields, the dirty flag and the tag; _email may hold a
            // picked address rather than typed text.
            _listener(this, new KeyValEventArgs(DialogBase.DialogResult.OK, _email, _message, _dirty, _tag));
        }

        private void CancelClicked(object sender, DialogClickEventArgs e)
        {
            _listener(this, new KeyValEventArgs(DialogBase.DialogResult.CANCEL));
        }

        public void OnClick(View v)
        {
            try
            {
                // Without an email picker the intent picks a whole contact, and OnActivityResult
                // then looks up the contact's email rows itself.
                Intent intent = new Intent(Intent.ActionPick, ContactsContract.Contacts.ContentUri);

                if (_hasPickEmailActivity)
                {
                    intent.SetType(ContactsContract.CommonDataKinds.Email.ContentType);
                }

                // Request code 8 must match the check in OnActivityResult.
                StartActivityForResult(intent, 8);
            }
            catch (System.Exception ex)
            {
                // The alert only reports the failure; the dialog stays open.
                Helpers.Alert alert = new Helpers.Alert(string.Format("Exception: {0}", ex.Message),
                                                        StringResourceAccessor.GetString("WARNING"),
                                                        Activity);

                Utilities.WriteLine("DialogReceiptTransferData exception: {0}", ex.Message);
            }
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            // -1 is Android's RESULT_OK, so a cancelled pick or another request code falls
            // straight through to the base call.
            if (resultCode == -1 && requestCode == 8)
            {
                try
                {
                    // A data row URI when the email picker was used, otherwise a contact URI.
                    Android.Net.Uri contactData = data.Data;

                    if (_hasPickEmailActivity)
                    {
                        ICursor emailCursor = Activity.ContentResolver.Query(contactData, null, null, null, null);

                        if (emailCursor != null && emailCursor.MoveToFirst())
                        {
                            // In the contacts provider an email data row keeps its address in the
                            // data1 column.
                            int emailColIndex = emailCursor.GetColumnIndex("data1");

                            if (emailColIndex >= 0)
                            {
                                _email = emailCursor.GetString(emailColIndex);
                                // The email field has already been populated at this point, so
                                // this SetText makes AfterEdit mark the dialog dirty.
                                _etEmail.SetText(_email, TextView.BufferType.Normal);
                            }
                            else
                            {
                                Helpers.Alert alert = new Helpers.Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"),
                                                                        StringResourceAccessor.GetString("ERROR"),
                                                                        Activity);
                            }
                        }
                        else
                        {
                            Helpers.Alert alert = new Helpers.Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"),
                                                                    StringResourceAccessor.GetString("ERROR"),
                                                                    Activity);
                        }
                        if (!emailCursor.IsClosed)
                        {
                            emailCursor.Close();
                        }
                    }
                    else
                    {
                        // Used only if the contact query returns no row; otherwise replaced by the
                        // row's _id column.
                        string id = contactData.LastPathSegment;

                        ICursor cursor = Activity.ContentResolver.Query(contactData, null, null, null, null);
                        if (cursor.MoveToFirst())
                        {
                            id = cursor.GetString(cursor.GetColumnIndex("_id"));

                            // Lists all email rows of the picked contact; only the first row is
                            // read, so with two addresses the first one returned wins.
                            ICursor emailCursor = Activity.ContentResolver.Query(ContactsContract.CommonDataKinds.Email.ContentUri, null, "contact_id = ?", new String[] { id }, null);
                            if (emailCursor != null && emailCursor.MoveToFirst())
                            {
                                int emailColIndex = emailCursor.GetColumnIndex("data1");

                                if (emailColIndex >= 0)
                                {
                                    string emailAddress = emailCursor.GetString(emailColIndex);

                                    // An empty address is treated the same as a missing one.
                                    if (!string.IsNullOrEmpty(emailAddress))
                                    {
                                        _email = emailAddress;
                                        _etEmail.SetText(_email, TextView.BufferType.Normal);
                                    }
                                    else
                                    {
                                        Helpers.Alert alert = new Helpers.Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"),
                                                                                StringResourceAccessor.GetString("ERROR"),
                                                                                Activity);
                                    }
                                }
                                else
                                {
                                    Helpers.Alert alert = new Helpers.Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"),
                                                                            StringResourceAccessor.GetString("ERROR"),
                                                                            Activity);
                                }
                            }
                            else
                            {
                                Helpers.Alert alert = new Helpers.Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"),
                                                                        StringResourceAccessor.GetString("ERROR"),
                                                                        Activity);
                            }
                            if (!emailCursor.IsClosed)
                            {
                                emailCursor.Close();
                            }
                        }
                        else
                        {
                            Helpers.Alert alert = new Helpers.Alert(StringResourceAccessor.GetString("CONTACT_EMAIL_MISSING"),
                                                                    StringResourceAccessor.GetString("ERROR"),
                                                                    Activity);
                        }
                        if (!cursor.IsClosed)
                        {
                            cursor.Close();
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }
            // Any exception in the lookup above is swallowed with no alert, and the base handler
            // runs in every case.
            base.OnActivityResult(requestCode, resultCode, data);
        }

        private void AfterEdit(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            View v = sender as View;

            // Only the email field is checked by id, so any other sender is treated as the message
            // field.
            if (v.Id == Resource.Id.editValue1)
            {
                _email = e.Editable.ToString();
            }
            else
            {
                _message = e.Editable.ToString();
            }

            if (v.Id == Resource.Id.editValue1 && !_value1HasBeenPopulated)
            {
                _value1HasBeenPopulated = true;
                return;
            }
            else if (v.Id == Resource.Id.editValue2 && !_value2HasBeenPopulated)
            {
                _value2HasBeenPopulated = true;
                return;
            }

            // Once set, _dirty stays true even if the text is changed back to its original value.
            _dirty = true;
        }

        /// <summary>
        /// Result payload for this dialog: Value1 is the email and Value2 is the message.
        /// </summary>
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
            /// Used for CANCEL; the values stay null and Dirty and Tag keep their defaults.
            /// </summary>
            public KeyValEventArgs(DialogBase.DialogResult result)
            {
                Result = result;
            }

            public string Value1
            {
                get { return _value1; }
                set { _value1 = value; }
            }

            public string Value2
            {
                get { return _value2; }
                set { _value2 = value; }
            }
        }
    }
}

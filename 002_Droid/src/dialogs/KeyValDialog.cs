/*
 * Builds a one-field text dialog through Show, which the caller receives and displays, and reports
 * the edited value through notifyListener. AfterEdit keeps _value current and sets _dirty after
 * the first text change, which the prefill triggers. OK sends the value, dirty flag and tag, and
 * then dismisses the dialog, which triggers OnDismiss and a further CANCEL. The cancel button,
 * cancel and dismiss report CANCEL, and OnDestroy detaches both listeners before dismissing.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.App;
using static com.torrolix.mobile.droid.Helpers;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid.dialogs
{
    public class KeyValDialog : DialogBase, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
    {
        protected string _value;
        protected bool _dirty;
        protected bool _hasBeenPopulated;
        protected Android.App.Dialog _dlg;
        protected ViewTag _tag;

        /// <summary>
        /// Only the runtime wrapping constructor exists, so instances come from the Android runtime
        /// rather than plain construction.
        /// </summary>
        public KeyValDialog(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        /// <summary>
        /// Must run before OnDestroy, which uses the _dlg set here.
        /// </summary>
        public Android.App.Dialog Show(Android.App.Activity ctx, Bundle args, DialogBase.OnResultListener listener, ViewTag tag)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(ctx);

            _tag = tag;

            View view = ctx.LayoutInflater.Inflate(Resource.Layout.key_val_dialog, null);

            builder.SetView(view);

            builder.SetTitle(args.GetString("param_title"));

            EditText etKeyVal = view.FindViewById(Resource.Id.editValue) as EditText;

            etKeyVal.AfterTextChanged += AfterEdit;
            // Fires AfterEdit once, which sets _hasBeenPopulated without marking the dialog dirty.
            etKeyVal.SetText(args.GetString("param_value"), TextView.BufferType.Normal);

            builder.SetNegativeButton(StringResourceAccessor.GetString("CANCEL"), CancelClicked);
            builder.SetPositiveButton(StringResourceAccessor.GetString("OK"), OkClicked);
            builder.SetOnCancelListener(this);


            // Set before the dialog exists so every callback below can reach it.
            _listener = listener;

            _dlg = builder.Create();

            _dlg.SetOnDismissListener(this);

            return _dlg;
        }

        private void OkClicked(object sender, DialogClickEventArgs e)
        {
            notifyListener(new KeyValEventArgs(DialogResult.OK, _value, _dirty, _tag));
            // Dismiss triggers this object's OnDismiss, so the listener next receives a CANCEL.
            _dlg.Dismiss();

        }

        private void CancelClicked(object sender, DialogClickEventArgs e)
        {
            notifyListener(new KeyValEventArgs(DialogResult.CANCEL));
            _dlg.Dismiss();
        }

        public override void OnDestroy()
        {
            // Listeners are removed first so the Dismiss call here does not send another CANCEL.
            _dlg.SetOnDismissListener(null);
            _dlg.SetOnCancelListener(null);
            _dlg.Dismiss();
            _dlg.Dispose();

            base.OnDestroy();
        }

        public void OnDismiss(IDialogInterface dialog)
        {
            notifyListener(new KeyValEventArgs(DialogResult.CANCEL));
        }

        public void OnCancel(IDialogInterface dialog)
        {
            notifyListener(new KeyValEventArgs(DialogResult.CANCEL));
        }

        private void AfterEdit(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            _value = e.Editable.ToString();

            // The first change is the prefill from Show; any later change, including one back to
            // the original text, sets _dirty.
            if (!_hasBeenPopulated)
            {
                _hasBeenPopulated = true;
                return;
            }

            _dirty = true;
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

            /// <summary>
            /// Used for CANCEL; Value stays null.
            /// </summary>
            public KeyValEventArgs(DialogBase.DialogResult result)
            {
                Result = result;
            }

            public string Value
            {
                get { return _value; }
                set { _value = value; }
            }
        }
    }
}

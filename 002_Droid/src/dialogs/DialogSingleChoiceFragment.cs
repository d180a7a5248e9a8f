/*
 * Presents a list of strings as a single-choice AlertDialog inside a DialogFragment and reports
 * the checked position through notifyListener. Items, title and preselected index come from the
 * argument bundle, which is also stored as Arguments so OnCreate can recover it after recreation.
 * The dialog is built once and cached in _dlg, and OnItemClicked marks the choice dirty whenever a
 * click lands on an index other than the preselected one. OK reports the position, dirty flag and
 * tag; the cancel button, cancel and dismiss report CANCEL.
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
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid.dialogs
{
    public class DialogSingleChoiceFragment : DialogBase
    {
        protected string _value;
        protected bool _hasBeenPopulated;
        protected bool _dirty;
        protected Android.App.Dialog _dlg;
        protected ViewTag _tag;
        protected Bundle _args;
        protected int _preselected;
        protected IDialogInterfaceOnShowListener _onShowListener;

        /// <summary>
        /// The finalizer only writes a log line.
        /// </summary>
        ~DialogSingleChoiceFragment()
        {
            Utilities.WriteLine("Killing DialogSingleChoiceFragment");
        }

        /// <summary>
        /// Constructor used by the Android runtime when it wraps an existing Java object.
        /// </summary>
        public DialogSingleChoiceFragment(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        public DialogSingleChoiceFragment() { }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // After recreation only the framework-restored Arguments exist, so _args is taken from
            // them.
            if (_args == null)
                _args = Arguments;
        }

        public static DialogSingleChoiceFragment NewInstance(Bundle args,
                                                             ViewTag tag,
                                                             DialogBase.OnResultListener listener,
                                                             bool initialDirtyState = false,
                                                             IDialogInterfaceOnShowListener onShowListener = null)
        {
            // Setting Arguments as well as _args lets the framework keep the bundle across
            // recreation; the tag and listener are not kept that way.
            return new DialogSingleChoiceFragment() { Arguments = args, _tag = tag, _args = args, _listener = listener, _dirty = initialDirtyState, _onShowListener = onShowListener };
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // Reuses the built dialog if OnCreateDialog is called again on the same instance.
            if (_dlg == null)
            {
                AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

                builder.SetNegativeButton(StringResourceAccessor.GetString("CANCEL"), CancelClicked);
                builder.SetPositiveButton(StringResourceAccessor.GetString("OK"), OkClicked);

                string[] choiceItems = _args.GetStringArray("param_choice_items");
                string title = _args.GetString("param_title");

                // Bundle.GetInt returns 0 when the key is absent, so the first item is preselected
                // by default.
                _preselected = _args.GetInt("param_selected_item");

                builder.SetSingleChoiceItems(choiceItems, _preselected, OnItemClicked);

                if (!string.IsNullOrEmpty(title))
                {
                    builder.SetTitle(title);
                }

                _dlg = builder.Create();

                // A null listener is allowed here and simply leaves no show handler.
                _dlg.SetOnShowListener(_onShowListener);
            }

            return _dlg;
        }

        public void OnItemClicked(object sender, DialogClickEventArgs args)
        {
            // _dirty is never cleared here, so with preselected 2, clicking 0 and then 2 still
            // leaves it true.
            if (args.Which != _preselected)
                _dirty = true;

            Utilities.WriteLine("Item selected was " + args.Which);
        }

        public override void OnDestroy()
        {
            // Resets state so the instance holds no references after destruction; -1 marks no
            // preselection.
            _dirty = false;
            _dlg = null;
            _tag = null;
            _args = null;
            _preselected = -1;
            base.OnDestroy();
        }

        public override void OnDismiss(IDialogInterface dialog)
        {
            // Also runs after OK closes the dialog, so a listener can see OK followed by CANCEL.
            notifyListener(new SingleChoiceEventArgs(DialogBase.DialogResult.CANCEL));

            base.OnDismiss(dialog);
        }

        public override void OnCancel(IDialogInterface dialog)
        {
            notifyListener(new SingleChoiceEventArgs(DialogBase.DialogResult.CANCEL));
            base.OnCancel(dialog);
        }

        private void OkClicked(object sender, DialogClickEventArgs e)
        {
            // Reads the position that the list has checked at the moment OK is pressed, not the
            // last clicked index.
            int itemPos = (sender as AlertDialog).ListView.CheckedItemPosition;

            notifyListener(new SingleChoiceEventArgs(DialogBase.DialogResult.OK, itemPos, _dirty, _tag));
        }

        private void CancelClicked(object sender, DialogClickEventArgs e)
        {
            notifyListener(new SingleChoiceEventArgs(DialogBase.DialogResult.CANCEL));
        }

        public class SingleChoiceEventArgs : DialogBase.EventArgsBase
        {
            protected int _pos;

            public SingleChoiceEventArgs(DialogBase.DialogResult result, int position, bool dirty, ViewTag tag)
            {
                _pos = position;
                Result = result;
                Dirty = dirty;
                Tag = tag;
            }

            /// <summary>
            /// Used for CANCEL; Position stays 0, so receivers should check Result first.
            /// </summary>
            public SingleChoiceEventArgs(DialogBase.DialogResult result)
            {
                Result = result;
            }

            public int Position
            {
                get { return _pos; }
                set { _pos = value; }
            }
        }
    }
}

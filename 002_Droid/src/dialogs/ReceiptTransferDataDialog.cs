/*
 * Wraps DialogReceiptTransferData: Show creates it with no tag and the given listener, shows it
 * through the caller's fragment transaction, and keeps it so OnDestroy can dismiss and dispose it.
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
using Android.Views.InputMethods;
using com.torrolix.mobile.core;
using com.torrolix.mobile.droid.Fragments;

namespace com.torrolix.mobile.droid.dialogs
{
    public class ReceiptTransferDataDialog : DialogBase
    {
        protected DialogReceiptTransferData _dlg;

        public ReceiptTransferDataDialog(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        public ReceiptTransferDataDialog() { }

        public void Show(Android.Support.V4.App.FragmentTransaction transaction, Bundle args, DialogBase.OnResultListener listener)
        {
            // The tag is null, so the OK result from this path carries no ViewTag.
            _dlg = DialogReceiptTransferData.NewInstance(args, null, listener);
            _listener = listener;

            _dlg.Show(transaction, null);
        }

        /// <summary>
        /// Relies on Show having set _dlg.
        /// </summary>
        public override void OnDestroy()
        {
            _dlg.Dismiss();
            _dlg.Dispose();

            base.OnDestroy();
        }
    }
}

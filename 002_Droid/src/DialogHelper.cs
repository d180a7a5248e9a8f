/*
 * Shows Android alert dialogs and fragment-based dialogs, and reports what the user chose back to
 * a delegate the caller supplies. Each show method stores its delegate in a field for that kind of
 * dialog, then builds either an AlertDialog.Builder or a Bundle of string-keyed arguments and
 * shows the dialog. Fragment dialogs report to OnDialogResult, which picks a nested result class
 * by the type of the event args and calls the stored delegate. Alert dialogs report through
 * OkClicked, CancelClicked and NeutralClicked instead. The user object given at construction is
 * attached to every result, and button text is tinted with an accent colour.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;

using com.torrolix.mobile.core;
using com.torrolix.mobile.droid.dialogs;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
    //
    // The dialogs used for user interaction is defined using "modal" dialog fragments and is being managed
    // by this class.
    // The constructors take in the activity as well as the function to call when dialog is closed.
    // When the dialog function is called the OnResultListener delegate is invoked. Then the registered
    // dialog handler is called with the result of the dialog.
    // The handler argument is an event argument value derived from DialogHelper.ResultBase. The type of
    // this argument depends on which dialog function is called. See declaration of the dialog handles.
    //
    public class DialogHelper : Java.Lang.Object, IDialogInterfaceOnShowListener
    {
        /// <summary>
        /// Outcome handed to result handlers. OnDialogResult maps the fragment dialogs'
        /// DialogBase.DialogResult values OK and CANCEL onto OK and CANCEL here. NEUTRAL comes only
        /// from the three-button confirmation.
        /// </summary>
        public enum DialogResult
        {
            OK,
            CANCEL,
            NEUTRAL,
            DISMISS
        }

        /// <summary>
        /// Common base of every result passed to a handler. It carries the outcome and the user
        /// object from the DialogHelper constructor, which is returned unchanged with each result.
        /// </summary>
        public class ResultBase : EventArgs
        {
            protected DialogResult _result;
            protected Object _obj;

            public DialogResult Result { set { _result = value; } get { return _result; } }
            public object UserObject { set { _obj = value; } get { return _obj; } }
        }

        /// <summary>
        /// For the two-field dialogs, Value1 and Value2 hold both fields. For the single-value
        /// dialog only Value1 is set and Value2 stays null. On CANCEL both are null.
        /// </summary>
        public class EditResult : ResultBase
        {
            protected string _value1;
            protected string _value2;

            public EditResult(DialogResult res, Object userObject)
            {
                Result = res;
                UserObject = userObject;
            }

            public string Value1 { set { _value1 = value; } get { return _value1; } }
            public string Value2 { set { _value2 = value; } get { return _value2; } }
        }

        /// <summary>
        /// Date is filled only for OK. OnDialogResult does not forward a cancelled date dialog, so
        /// the handler is never called with CANCEL for this type.
        /// </summary>
        public class EditDateResult : ResultBase
        {
            protected DateTime _date;

            public EditDateResult(DialogResult res, Object userObject)
            {
                Result = res;
                UserObject = userObject;
            }

            public DateTime Date { set { _date = value; } get { return _date; } }
        }

        /// <summary>
        /// Carries only the outcome. It is produced by the alert dialog buttons and by the OCR help
        /// dialog on OK.
        /// </summary>
        public class AskResult : ResultBase
        {
            public AskResult(DialogResult res, Object userObject)
            {
                Result = res;
                UserObject = userObject;
            }
        }

        /// <summary>
        /// Selected is the position reported by the single choice fragment. On CANCEL it keeps its
        /// default of 0, which is also a valid position, so check Result before reading it.
        /// </summary>
        public class SingleChoiceResult : ResultBase
        {
            protected int _selected;

            public SingleChoiceResult(DialogResult res, Object userObject)
            {
                Result = res;
                UserObject = userObject;
            }

            public int Selected { set { _selected = value; } get { return _selected; } }
        }

        /// <summary>
        /// Region and Number are copied from the phone number fragment on OK and stay null on
        /// CANCEL.
        /// </summary>
        public class EditPhoneNumberResult : ResultBase
        {
            protected string _region;
            protected string _number;

            public EditPhoneNumberResult(DialogResult res, Object userObject)
            {
                Result = res;
                UserObject = userObject;
            }

            public string Region { set { _region = value; } get { return _region; } }
            public string Number { set { _number = value; } get { return _number; } }
        }

        /// <summary>
        /// There is one delegate type per result kind. Each show method stores the caller's
        /// delegate in the matching field below.
        /// </summary>
        public delegate void HandleAskResult(AskResult res);
        public delegate void HandleEditResult(EditResult res);
        public delegate void HandleSingleChoiceResult(SingleChoiceResult res);
        public delegate void HandleEditDateResult(EditDateResult res);
        public delegate void HandleEditPhoneNumberResult(EditPhoneNumberResult res);

        /// <summary>
        /// Passed through unchanged to the single-value edit dialog. The return value tells whether
        /// the entered value is acceptable, and the out parameter gives the text to show when it is
        /// not.
        /// </summary>
        public interface Validator
        {
            bool validate(string value, out string errortext);
        }


        /// <summary>
        /// Each handler field is set by the show methods of its kind and read later by
        /// OnDialogResult or the button callbacks. The fields are never cleared, so opening a
        /// second dialog of the same kind before the first closes routes both results to the newer
        /// handler.
        /// </summary>
        protected HandleAskResult _askResultHandler;
        protected HandleEditResult _editResultHandler;
        protected HandleSingleChoiceResult _singleChoiceHandler;
        protected HandleEditDateResult _editDateResultHandler;
        protected HandleEditPhoneNumberResult _editPhoneNumberResultHandler;
        /// <summary>
        /// Set only by the fragment manager constructor. EditValue, EditPhoneNumber, EditDate,
        /// EditReceiptTransferData and ShowOcrHelp throw InvalidOperationException when it is null.
        /// </summary>
        protected Android.Support.V4.App.FragmentManager _fragmentManager;
        /// <summary>
        /// Needed by the AskForConfirmation overloads, by EditDate and by ClearFocus.
        /// </summary>
        protected Activity _context;
        /// <summary>
        /// Copied into every result so the handler gets back whatever the caller attached.
        /// </summary>
        protected Object _userObject;

        /// <summary>
        /// The alert shown by the latest AskForConfirmation call. The button callbacks dismiss it,
        /// dispose it and set it to null.
        /// </summary>
        protected Android.App.Dialog _alertDlg;
        /// <summary>
        /// Set by EditDate. The button callbacks dismiss it only when no alert dialog is held.
        /// </summary>
        protected DateDialog _dateDlg     = null;
        /// <summary>
        /// Starts as the application colour. A constructor replaces it when the selected
        /// organization supplies a colour that parses.
        /// </summary>
        protected global::Android.Graphics.Color _accentColor = Application.TheApplication.ApplicationColor;
        protected bool _useOrgColor = true;

        /// <summary>
        /// An activity-only helper can show the AskForConfirmation dialogs. The fragment-based
        /// methods that check the manager throw, because no fragment manager is set here.
        /// </summary>
        public DialogHelper(Activity context, Object userObject = null)
        {
            _context    = context;
            _userObject = userObject;

            // The organization colour is used only when an organization is selected and its
            // AccentColor string is not null. Color.ParseColor throws on a malformed string, such
            // as one that is not "#RRGGBB" or "#AARRGGBB", and the empty catch then keeps the
            // application colour.
            if(CoreFacade.Instance.CurrentlySelectedOrganization != null && CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
            {
                try
                {
                    _accentColor = global::Android.Graphics.Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Needed for the fragment-based dialogs. Context is optional, but EditDate, the
        /// confirmation dialogs and ClearFocus need it as well.
        /// </summary>
        public DialogHelper(Android.Support.V4.App.FragmentManager fragmentManager, Activity context = null, Object userObject = null)
        {
            _fragmentManager    = fragmentManager;
            _userObject         = userObject;
            _context            = context;

            if(CoreFacade.Instance.CurrentlySelectedOrganization != null && CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
            {
                try
                {
                    _accentColor = global::Android.Graphics.Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor);
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// The runtime uses this when it wraps an existing Java object. No context, fragment
        /// manager or user object is set here, so only the accent colour is initialized.
        /// </summary>
        public DialogHelper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
            if(CoreFacade.Instance.CurrentlySelectedOrganization != null && CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
            {
                try
                {
                    _accentColor = global::Android.Graphics.Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor);
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Leaves context, fragment manager and user object null. Only the accent colour is set.
        /// </summary>
        public DialogHelper()
        {
            if(CoreFacade.Instance.CurrentlySelectedOrganization != null && CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor != null)
            {
                try
                {
                    _accentColor = global::Android.Graphics.Color.ParseColor(CoreFacade.Instance.CurrentlySelectedOrganization.AccentColor);
                }
                catch
                {
                }
            }
        }


        //
        // Dialog results are channeled to this method
        //
        void OnDialogResult(object sender, EventArgs args)
        {
            // Every fragment dialog result arrives here, and args must derive from
            // DialogBase.EventArgsBase. Otherwise resultBase is null and reading Result throws.
            var resultBase = args as DialogBase.EventArgsBase;

            // On OK, the runtime type of args picks the branch. Each branch copies the dialog's
            // values into the matching result class and calls the stored handler directly, so that
            // handler must have been set by the show method. Types not listed are ignored.
            if(resultBase.Result == DialogBase.DialogResult.OK)
            {
                //
                // Selection done
                //
                if(args is DialogKeyVal2Fragment.KeyValEventArgs)
                {
                    // The two-value fragment opened by EditValue. After the handler runs,
                    // ClearFocus takes focus from whatever activity view holds it. Only this
                    // branch does that.
                    var dlgResult = args as DialogKeyVal2Fragment.KeyValEventArgs;

                    if(dlgResult != null)
                    {
                        var result      = new EditResult(DialogResult.OK, _userObject);

                        result.Value1 = dlgResult.Value1;
                        result.Value2 = dlgResult.Value2;

                        _editResultHandler(result);
                    }

                    ClearFocus();
                }
                else if(args is DialogKeyValFragment.KeyValEventArgs)
                {
                    // The single-value dialog. Its one value goes to Value1, and Value2 is left
                    // null.
                    var dlgResult = args as DialogKeyValFragment.KeyValEventArgs;
                    
                    if(dlgResult != null)
                    {
                        var result = new EditResult(DialogResult.OK, _userObject);

                        result.Value1 = dlgResult.Value;

                        _editResultHandler(result);
                    }
                }
                else if(args is DialogSingleChoiceFragment.SingleChoiceEventArgs)
                {
                    // The chosen list position becomes Selected. For example, picking the third
                    // option gives 2.
                    var dlgResult = args as DialogSingleChoiceFragment.SingleChoiceEventArgs;
                    
                    if(dlgResult != null)
                    {
                        var result = new SingleChoiceResult(DialogResult.OK, _userObject);

                        result.Selected = dlgResult.Position;

                        _singleChoiceHandler(result);
                    }
                }
                else if(args is DateDialog.DateEventArgs)
                {
                    // The date the user picked is passed on unchanged as Date.
                    var dlgResult = args as DateDialog.DateEventArgs;

                    if(dlgResult != null)
                    {
                        var result = new EditDateResult(DialogResult.OK, _userObject);

                        result.Date = dlgResult.Date;

                        _editDateResultHandler(result);
                    }
                }
                else if(args is DialogReceiptTransferData.KeyValEventArgs)
                {
                    // The receipt transfer dialog. Its two values map to Value1 and Value2 in
                    // order, matching the param_value and param_value2 arguments set by
                    // EditReceiptTransferData.
                    var dlgResult = args as DialogReceiptTransferData.KeyValEventArgs;
                    
                    if(dlgResult != null)
                    {
                        var result = new EditResult(DialogResult.OK, _userObject);

                        result.Value1 = dlgResult.Value1;
                        result.Value2 = dlgResult.Value2;

                        _editResultHandler(result);
                    }
                }
                else if(args is DialogPhoneNumberFragment.KeyValEventArgs)
                {
                    // Number and Region are both copied from the phone number dialog.
                    var dlgResult = args as DialogPhoneNumberFragment.KeyValEventArgs;

                    if(dlgResult != null)
                    {
                        var result = new EditPhoneNumberResult(DialogResult.OK, _userObject);

                        result.Number = dlgResult.Number;
                        result.Region = dlgResult.Region;

                        _editPhoneNumberResultHandler(result);
                    }
                }
                else if(args is DialogOcrHelp.KeyValEventArgs)
                {
                    // The OCR help dialog returns no data, so the handler receives only an OK
                    // AskResult.
                    var res = args as DialogOcrHelp.KeyValEventArgs;

                    if(res != null)
                    {
                        var result = new AskResult(DialogResult.OK, _userObject);

                        _askResultHandler(result);
                    }
                }
            }
            else if(resultBase.Result == DialogBase.DialogResult.CANCEL)
            {
                // On CANCEL, the edit, choice and phone dialogs report a result with only the
                // outcome set. Cancelled date and OCR help dialogs are not forwarded, and any
                // other outcome is ignored.
                if(args is DialogKeyVal2Fragment.KeyValEventArgs || 
                   args is DialogKeyValFragment.KeyValEventArgs || 
                   args is DialogReceiptCode.KeyValEventArgs ||
                   args is DialogReceiptTransferData.KeyValEventArgs)
                {
                    _editResultHandler(new EditResult(DialogResult.CANCEL, _userObject));
                }
                else if(args is DialogSingleChoiceFragment.SingleChoiceEventArgs)
                {
                    _singleChoiceHandler(new SingleChoiceResult(DialogResult.CANCEL, _userObject));
                }
                else if(args is DialogPhoneNumberFragment.KeyValEventArgs)
                {
                    _editPhoneNumberResultHandler(new EditPhoneNumberResult(DialogResult.CANCEL, _userObject));
                }
            }
        }


        /// <summary>
        /// Requires a context. SetCancelable(false) keeps the back key and outside taps from
        /// closing the dialog, so it closes through a button, which reports OK or CANCEL via
        /// OkClicked or CancelClicked.
        /// </summary>
        public void AskForConfirmation(string title, string message, string label_positive_button, string label_negative_button, HandleAskResult resultHandler)
        {
            if(_context == null)
                throw new InvalidOperationException();

            _askResultHandler = resultHandler;

            var builder = new AlertDialog.Builder(_context);

            builder.SetTitle(title);
            builder.SetMessage(message);
            builder.SetPositiveButton(label_positive_button, OkClicked);
            builder.SetNegativeButton(label_negative_button, CancelClicked);
            builder.SetCancelable(false);

            _alertDlg = builder.Create();

            // The buttons exist only after Show, so the tint is applied afterwards. Calling
            // GetButton before Show would return null.
            _alertDlg.Show();

            ((AlertDialog)_alertDlg).GetButton((int)DialogButtonType.Negative).SetTextColor(_accentColor);
            ((AlertDialog)_alertDlg).GetButton((int)DialogButtonType.Positive).SetTextColor(_accentColor);
        }


        /// <summary>
        /// A single-button variant. Only OK can be reported.
        /// </summary>
        public void AskForConfirmation(string title, string message, string label_positive_button, HandleAskResult resultHandler)
        {
            if(_context == null)
                throw new InvalidOperationException();

            _askResultHandler = resultHandler;

            var builder = new AlertDialog.Builder(_context);

            builder.SetTitle(title);
            builder.SetMessage(message);
            builder.SetPositiveButton(label_positive_button, OkClicked);
            builder.SetCancelable(false);

            _alertDlg = builder.Create();

            _alertDlg.Show();

            ((AlertDialog)_alertDlg).GetButton((int)DialogButtonType.Positive).SetTextColor(_accentColor);
        }


        /// <summary>
        /// A three-button variant. The neutral button reports NEUTRAL through NeutralClicked.
        /// </summary>
        public void AskForConfirmation(string title, string message, string label_positive_button, string label_negative_button, string label_neutral_button, HandleAskResult resultHandler)
        {
            if(_context == null)
                throw new InvalidOperationException();

            _askResultHandler = resultHandler;

            var builder = new AlertDialog.Builder(_context);

            builder.SetTitle(title);
            builder.SetMessage(message);
            builder.SetPositiveButton(label_positive_button, OkClicked);
            builder.SetNegativeButton(label_negative_button, CancelClicked);
            builder.SetNeutralButton(label_neutral_button, NeutralClicked);
            builder.SetCancelable(false);

            _alertDlg = builder.Create();

            _alertDlg.Show();

            ((AlertDialog)_alertDlg).GetButton((int)DialogButtonType.Negative).SetTextColor(_accentColor);
            ((AlertDialog)_alertDlg).GetButton((int)DialogButtonType.Positive).SetTextColor(_accentColor);
            ((AlertDialog)_alertDlg).GetButton((int)DialogButtonType.Neutral).SetTextColor(_accentColor);
        }


        /// <summary>
        /// saveDialog travels to the dialog as "param_value". OK reaches resultHandler as an
        /// AskResult through OnDialogResult. Cancel is not forwarded.
        /// </summary>
        public void ShowOcrHelp(bool saveDialog, HandleAskResult resultHandler)
        {
            if(_fragmentManager == null)
                throw new InvalidOperationException();

            _askResultHandler = resultHandler;

            var args = new Bundle();

            args.PutBoolean("param_value", saveDialog);

            var fragTransaction = _fragmentManager.BeginTransaction();
            var dlg             = new DialogOcrHelpDialog();

            dlg.Show(fragTransaction, args, OnDialogResult);
        }


        /// <summary>
        /// selected is the index pre-checked in the list. With useOrgColor true this helper is
        /// passed as the show listener, so OnShow tints the buttons. With false, null is passed and
        /// the dialog keeps its default colours.
        /// </summary>
        public void AskForOption(string title, string[] options, int selected, HandleSingleChoiceResult listener, bool useOrgColor = true)
        {
            _singleChoiceHandler    = listener;
            var args                = new Bundle();

            args.PutString("param_title", title);
            args.PutStringArray("param_choice_items", options);
            args.PutInt("param_selected_item", selected);

            var dlg = DialogSingleChoiceFragment.NewInstance(args, null, OnDialogResult, true, useOrgColor ? this : null);

            var fragTransaction = _fragmentManager.BeginTransaction();

            dlg.Show(fragTransaction, "AskForOption");
        }


        /// <summary>
        /// Tints the positive and negative buttons with the accent colour when the shown dialog is
        /// an AlertDialog. Any other dialog is left as it is.
        /// </summary>
        public void OnShow(IDialogInterface dlg)
        {
            if(dlg is AlertDialog)
            {
                (dlg as AlertDialog).GetButton((int)DialogButtonType.Positive).SetTextColor(_accentColor);
                (dlg as AlertDialog).GetButton((int)DialogButtonType.Negative).SetTextColor(_accentColor);
            }
        }


        /// <summary>
        /// Shows two labelled fields with their initial values. value1_numeric and value2_numeric
        /// are forwarded per field. OK yields Value1 and Value2, and focus is then cleared.
        /// </summary>
        public void EditValue(string title, string label1, string label2, string value1, string value2, bool value1_numeric, bool value2_numeric, HandleEditResult listener)
        {
            if(_fragmentManager == null)
                throw new InvalidOperationException();

            _editResultHandler = listener;

            var args = new Bundle();
            
            args.PutString("param_title", title);
            args.PutString("param_label", label1);
            args.PutString("param_label2", label2);
            args.PutString("param_value", value1);
            args.PutString("param_value2", value2);

            var fragTransaction = _fragmentManager.BeginTransaction();
            var dlg = new KeyVal2Dialog();

            dlg.Show(fragTransaction, args, null, OnDialogResult, value1_numeric, value2_numeric);
        }
        

        /// <summary>
        /// Only title and value go in the bundle. The input flags, hint and optional validator are
        /// passed to the dialog's Show. OK yields Value1.
        /// </summary>
        public void EditValue(string title, string value, bool numeric, bool password, bool phone, string hint, HandleEditResult listener, Validator validator = null)
        {
            if(_fragmentManager == null)
                throw new InvalidOperationException();

            _editResultHandler = listener;

            var args = new Bundle();
           
            args.PutString("param_title", title);
            args.PutString("param_value", value);

            var fragTransaction = _fragmentManager.BeginTransaction();
            var dlg = new KeyValDialog2();

            dlg.Show(fragTransaction, args, null, OnDialogResult, numeric, password, phone, hint, validator);
        }


        /// <summary>
        /// Only the number is passed as the initial value. The three input flags are false and the
        /// hint is empty, and OK reports Region and Number separately.
        /// </summary>
        public void EditPhoneNumber(string number, HandleEditPhoneNumberResult listener)
        {
            if(_fragmentManager == null)
                throw new InvalidOperationException();

            _editPhoneNumberResultHandler = listener;

            var args = new Bundle();
           
            args.PutString("param_value", number);

            var fragTransaction = _fragmentManager.BeginTransaction();
            var dlg = new DialogPhoneNumber();

            dlg.Show(fragTransaction, args, null, OnDialogResult, false, false, false, "");
        }


        /// <summary>
        /// Needs both a fragment manager and a context. The date is written as text using
        /// Utilities.GetLongFormatDateTime, so the dialog must parse that same format.
        /// </summary>
        public void EditDate(string title, DateTime date, HandleEditDateResult listener)
        {
            if(_fragmentManager == null || _context == null)
                throw new InvalidOperationException();

            _editDateResultHandler = listener;

            var args = new Bundle();
           
            args.PutString("param_title", title);
            args.PutString("param_value", date.ToString(Utilities.GetLongFormatDateTime()));

            var fragTransaction = _fragmentManager.BeginTransaction();

            _dateDlg = new DateDialog();

            _dateDlg.Show(fragTransaction, _context, args, OnDialogResult, null);
        }


        /// <summary>
        /// Title and labels come from the string resources SPECIFY_RECIPIENT, EMAIL and MESSAGE.
        /// email is the first value and message the second, and both return as Value1 and Value2.
        /// </summary>
        public void EditReceiptTransferData(string email, string message, HandleEditResult listener)
        {
            if(_fragmentManager == null)
                throw new InvalidOperationException();

            _editResultHandler = listener;

            var args = new Bundle();
           
            args.PutString("param_title",  StringResourceAccessor.GetString("SPECIFY_RECIPIENT"));
            args.PutString("param_label",  StringResourceAccessor.GetString("EMAIL"));
            args.PutString("param_label2", StringResourceAccessor.GetString("MESSAGE"));
            args.PutString("param_value",  email);
            args.PutString("param_value2", message);

            var fragTransaction = _fragmentManager.BeginTransaction();
            var dlg = new ReceiptTransferDataDialog();

            dlg.Show(fragTransaction, args, OnDialogResult);
        }


        /// <summary>
        /// Does nothing when no ask handler has been set. The handler runs before the dialog is
        /// dismissed, and the held alert takes precedence over the date dialog. Fields are nulled
        /// so a later click cannot dismiss the same dialog twice.
        /// </summary>
        void OkClicked(object sender, DialogClickEventArgs e)
        {
            if(_askResultHandler != null)
            {
                _askResultHandler(new AskResult(DialogResult.OK, _userObject));

                if(_alertDlg != null)
                {
                    _alertDlg.Dismiss();
                    _alertDlg.Dispose();
                    _alertDlg = null;
                }
                else if(_dateDlg != null)
                {
                    _dateDlg.Dismiss();
                    _dateDlg.Dispose();
                    _dateDlg = null;
                }
            }
        }


        /// <summary>
        /// Same order as OkClicked, but the outcome is CANCEL.
        /// </summary>
        void CancelClicked(object sender, DialogClickEventArgs e)
        {
            if(_askResultHandler != null)
            {
                _askResultHandler(new AskResult(DialogResult.CANCEL, _userObject));

                if(_alertDlg != null)
                {
                    _alertDlg.Dismiss();
                    _alertDlg.Dispose();
                    _alertDlg = null;
                }
                else if(_dateDlg != null)
                {
                    _dateDlg.Dismiss();
                    _dateDlg.Dispose();
                    _dateDlg = null;
                }
            }
        }


        /// <summary>
        /// Same order as OkClicked, but the outcome is NEUTRAL. Only the three-button confirmation
        /// attaches this handler.
        /// </summary>
        void NeutralClicked(object sender, DialogClickEventArgs e)
        {
            if(_askResultHandler != null)
            {
                _askResultHandler(new AskResult(DialogResult.NEUTRAL, _userObject));

                if(_alertDlg != null)
                {
                    _alertDlg.Dismiss();
                    _alertDlg.Dispose();
                    _alertDlg = null;
                }
                else if(_dateDlg != null)
                {
                    _dateDlg.Dismiss();
                    _dateDlg.Dispose();
                    _dateDlg = null;
                }
            }
        }


        /// <summary>
        /// The new modifier hides Java.Lang.Object.Dispose, so calls through a DialogHelper
        /// reference do nothing. Calls through the base type or IDisposable still reach the base
        /// implementation.
        /// </summary>
        public new void Dispose()
        {
        }

        /// <summary>
        /// Hides the base Handle. Code holding a DialogHelper reference sees IntPtr.Zero, while
        /// code using the base type still gets the real JNI handle.
        /// </summary>
        public new IntPtr Handle { get { return IntPtr.Zero; } }

        /// <summary>
        /// Removes focus from the activity's currently focused view. It is a no-op when there is no
        /// context or no focused view.
        /// </summary>
        private void ClearFocus()
        {
            if(_context != null && _context.CurrentFocus != null)
            {
                _context.CurrentFocus.ClearFocus();
            }
        }
    }
}

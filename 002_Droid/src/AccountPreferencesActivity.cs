/*
 * An Android account settings screen that edits the signed-in person's name, currency, bank
 * details, date display, camera and OCR options, phone number and account deletion. The activity
 * copies values from CoreFacade.Instance.Person and the app preferences into private fields in
 * OnCreate, then hosts a nested PreferenceFragment. The fragment seeds its shared preferences from
 * those fields and listens for changes. Each change is pushed back through the activity's property
 * setters, which mark the screen dirty and reveal the save button. Saving writes the fields back
 * to Person and the app preferences. Backing out while dirty asks before discarding and resets the
 * fragment's stored values.
 */
using System;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using Android.Preferences;
using Java.Lang;

namespace com.torrolix.mobile.droid
{
    [Activity(Label = "",
              Theme = "@style/SparaKvittot.Theme7.Back",
              Icon = "@drawable/icon",
              ScreenOrientation = ScreenOrientation.Portrait)]
    public class AccountPreferencesActivity : BaseAppcompatActivity
    {
        /// <summary>
        /// Kept so OnBackPressed can reach the fragment's PreferenceManager when it resets stored
        /// values on discard.
        /// </summary>
        AccountPreferenceFragment _fragment = null;
        /// <summary>
        /// Null until OnCreateOptionsMenu runs; SetIsDirty does nothing while it is null.
        /// </summary>
        IMenuItem _saveItem = null;
        /// <summary>
        /// Set only by SetIsDirty and never reset in this class, so once set, every back press asks
        /// for confirmation.
        /// </summary>
        bool _isDirty;

        /// <summary>
        /// Working copies of the account settings. OnCreate loads them and the save menu action
        /// writes them back, so edits stay local until the user saves.
        /// </summary>
        string _firstName;
        string _lastName;
        string _defaultCurrency;
        string _bankAccountNumber;
        string _ibanNumber;
        string _bicAddress;
        /// <summary>
        /// The true initializer is always replaced in OnCreate by the person's UseOCR preference.
        /// </summary>
        bool _enableOCR = true;
        bool _autoCalculateTaxAmount;
        bool _useOldCameraView;
        bool _showCameraOnNewExpense;
        DateDisplayType _dateDisplayType;

        /// <summary>
        /// Keys shared by FindPreference lookups and the fragment's shared preferences;
        /// OnSharedPreferenceChanged compares the incoming key against these.
        /// </summary>
        public const string FirstNameKey = "firstname";
        public const string LastNameKey = "surename";
        public const string MobilePhoneKey = "phone";
        public const string ChangePassKey = "changepass";
        public const string ChangeEmailKey = "changeemail";
        public const string ChangePersonalNumberKey = "changepersonnumber";
        public const string AutoCalculateTaxAmountKey = "autocalctaxamount";
        public const string DefaultCurrencyKey = "currency";
        public const string DateDisplayTypeKey = "datedisplaytype";
        public const string BankAccountNumberKey = "bankaccountnumber";
        public const string IBANNumberKey = "ibannumber";
        public const string BICAddressKey = "bicaddress";
        public const string UseOldCameraViewKey = "useoldcameraview";
        public const string ShowCameraOnNewExpenseKey = "showcamonnewexpense";
        public const string EnableOCRKey = "enableocr";
        public const string AddExtraEmailKey = "addextraemail";
        public const string DeleteAccountKey = "deleteaccount";

        /// <summary>
        /// Each setter below calls SetIsDirty before storing. It makes no equality check, so
        /// assigning an unchanged value still marks the screen dirty once the menu exists.
        /// </summary>
        public string FirstName
        {
            get => _firstName;
            set
            {
                SetIsDirty();
                _firstName = value;
            }
        }

        public string LastName
        {
            get => _lastName;
            set
            {
                SetIsDirty();
                _lastName = value;
            }
        }

        public bool AutoCalculateTaxAmount
        {
            get => _autoCalculateTaxAmount;
            set
            {
                SetIsDirty();
                _autoCalculateTaxAmount = value;
            }
        }

        public string DefaultCurrency
        {
            get => _defaultCurrency;
            set
            {
                SetIsDirty();
                _defaultCurrency = value;
            }
        }

        /// <summary>
        /// Stored in the fragment's shared preferences as an int cast of the enum and read back
        /// with the same cast.
        /// </summary>
        public DateDisplayType DateDisplayType
        {
            get => _dateDisplayType;
            set
            {
                SetIsDirty();
                _dateDisplayType = value;
            }
        }

        public string BankAccountNumber
        {
            get => _bankAccountNumber;
            set
            {
                SetIsDirty();
                _bankAccountNumber = value;
            }
        }

        public string IBANNumber
        {
            get => _ibanNumber;
            set
            {
                SetIsDirty();
                _ibanNumber = value;
            }
        }

        public string BICAddress
        {
            get => _bicAddress;
            set
            {
                SetIsDirty();
                _bicAddress = value;
            }
        }

        public bool UseOldCameraView
        {
            get => _useOldCameraView;
            set
            {
                SetIsDirty();
                _useOldCameraView = value;
            }
        }

        public bool ShowCameraOnNewExpense
        {
            get => _showCameraOnNewExpense;
            set
            {
                SetIsDirty();
                _showCameraOnNewExpense = value;
            }
        }

        public bool EnableOCR
        {
            get => _enableOCR;
            set
            {
                SetIsDirty();
                _enableOCR = value;
            }
        }

        /// <summary>
        /// Loads the working fields before the fragment transaction because the fragment's OnCreate
        /// reads them through the properties. Assigning the fields directly, not through the
        /// properties, keeps the initial load from marking the screen dirty.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.Title = StringResourceAccessor.GetString("EDIT_ACCOUNT");
            _firstName = CoreFacade.Instance.Person.FirstName;
            _lastName = CoreFacade.Instance.Person.LastName;
            _autoCalculateTaxAmount = CoreFacade.Instance.Person.Preferences.CalculateTaxAmount;
            _defaultCurrency = CoreFacade.Instance.Person.HomeCurrency;
            _dateDisplayType = CoreFacade.Instance.Person.Preferences.DateDisplayType;
            _bankAccountNumber = CoreFacade.Instance.Person.BankAccountNumber;
            _ibanNumber = CoreFacade.Instance.Person.IBANNumber;
            _bicAddress = CoreFacade.Instance.Person.BICAddress;
            _useOldCameraView = ApplicationPreferencesFactory.Preferences(this).GetBoolean("UseOldPhotoActivity");
            // The stored flag is negated on load and negated again on save. For example, a stored
            // false gives ShowCameraOnNewExpense true, and saving true writes false back.
            _showCameraOnNewExpense = !ApplicationPreferencesFactory.Preferences(this).GetBoolean("ShowCameraOnNewExpense");
            _enableOCR = CoreFacade.Instance.Person.Preferences.UseOCR;

            // The fragment replaces the whole content area, so the activity has no layout of its
            // own.
            this.FragmentManager.BeginTransaction()
            .Replace(Android.Resource.Id.Content, _fragment = new AccountPreferenceFragment())
            .Commit();

            SetTheme(Resource.Style.SparaKvittot_Theme6);
        }

        /// <summary>
        /// The Home button goes through OnBackPressed so the unsaved-changes prompt also applies to
        /// the action bar arrow.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Handle item selection
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;
                // Copies every working field onto the person, persists it with UpdatePerson,
                // writes the two camera flags to the app preferences and closes. The case breaks
                // rather than returning, so the base handler still runs afterwards.
                case (Resource.Id.action_save):
                    CoreFacade.Instance.Person.FirstName = _firstName;
                    CoreFacade.Instance.Person.LastName = _lastName;
                    CoreFacade.Instance.Person.HomeCurrency = _defaultCurrency;
                    CoreFacade.Instance.Person.BankAccountNumber = _bankAccountNumber;
                    CoreFacade.Instance.Person.IBANNumber = _ibanNumber;
                    CoreFacade.Instance.Person.BICAddress = _bicAddress;
                    CoreFacade.Instance.Person.Preferences.CalculateTaxAmount = _autoCalculateTaxAmount;
                    CoreFacade.Instance.Person.Preferences.DateDisplayType = _dateDisplayType;
                    CoreFacade.Instance.Person.Preferences.UseOCR = _enableOCR;
                    CoreFacade.Instance.UpdatePerson(true, false, true);
                    ApplicationPreferencesFactory.Preferences(this).PutBoolean("UseOldPhotoActivity", _useOldCameraView).Apply();
                    // The negation mirrors the one in OnCreate, so the stored flag keeps its
                    // original sense.
                    ApplicationPreferencesFactory.Preferences(this).PutBoolean("ShowCameraOnNewExpense", !_showCameraOnNewExpense).Apply();
                    Finish();
                    break;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // The save item starts hidden with a grey tick. SetIsDirty shows it on the first edit
            // made after this method has run.
            MenuInflater inflater = new MenuInflater(this);
            inflater.Inflate(Resource.Menu.save_menu, menu);
            _saveItem = menu.FindItem(Resource.Id.action_save);
            _saveItem.SetIcon(Resource.Drawable.tick_grey);
            _saveItem.SetVisible(false); // disable initially
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// When the user confirms with OK, the fragment's shared preferences are overwritten with
        /// the values still held by the person and app preferences. The discarded edits then do not
        /// reappear the next time the screen seeds them.
        /// </summary>
        public override void OnBackPressed()
        {
            // Check if there are unsaved changes; prompt the user
            // for confirmation if this is the case; else close the
            // activity
            if (_isDirty)
            {
                DialogHelper helper = new DialogHelper(SupportFragmentManager, this, null);
                helper.AskForConfirmation(
                    StringResourceAccessor.GetString("WARNING"),
                    StringResourceAccessor.GetString("WARN_LOOSE_CHANGES"),
                    StringResourceAccessor.GetString("YES"),
                    StringResourceAccessor.GetString("NO"),
                    delegate (DialogHelper.AskResult result)
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            // These writes happen after the listener is registered, so each one
                            // can raise OnSharedPreferenceChanged and run the matching setter
                            // while the activity is finishing.
                            _fragment.PreferenceManager.FindPreference(FirstNameKey).SharedPreferences.Edit().PutString(FirstNameKey, CoreFacade.Instance.Person.FirstName).Commit();
                            _fragment.PreferenceManager.FindPreference(LastNameKey).SharedPreferences.Edit().PutString(LastNameKey, CoreFacade.Instance.Person.LastName).Commit();
                            _fragment.PreferenceManager.FindPreference(MobilePhoneKey).SharedPreferences.Edit().PutString(MobilePhoneKey, CoreFacade.Instance.Person.MobilePhone).Commit();
                            _fragment.PreferenceManager.FindPreference(AutoCalculateTaxAmountKey).SharedPreferences.Edit().PutBoolean(AutoCalculateTaxAmountKey, CoreFacade.Instance.Person.Preferences.CalculateTaxAmount).Commit();
                            _fragment.PreferenceManager.FindPreference(DateDisplayTypeKey).SharedPreferences.Edit().PutInt(DateDisplayTypeKey, (int)CoreFacade.Instance.Person.Preferences.DateDisplayType).Commit();
                            // The bank account number is reset only when
                            // Utilities.HideAccountNumber() returns false.
                            if (!Utilities.HideAccountNumber())
                            {
                                _fragment.PreferenceManager.FindPreference(BankAccountNumberKey).SharedPreferences.Edit().PutString(BankAccountNumberKey, CoreFacade.Instance.Person.BankAccountNumber).Commit();
                            }
                            _fragment.PreferenceManager.FindPreference(IBANNumberKey).SharedPreferences.Edit().PutString(IBANNumberKey, CoreFacade.Instance.Person.IBANNumber).Commit();
                            _fragment.PreferenceManager.FindPreference(BICAddressKey).SharedPreferences.Edit().PutString(BICAddressKey, CoreFacade.Instance.Person.BICAddress).Commit();
                            _fragment.PreferenceManager.FindPreference(UseOldCameraViewKey).SharedPreferences.Edit().PutBoolean(UseOldCameraViewKey, ApplicationPreferencesFactory.Preferences(this).GetBoolean("UseOldPhotoActivity")).Commit();
                            // Written with the same negation as OnCreate, so the key holds the
                            // value the screen displays.
                            _fragment.PreferenceManager.FindPreference(ShowCameraOnNewExpenseKey).SharedPreferences.Edit().PutBoolean(ShowCameraOnNewExpenseKey, !ApplicationPreferencesFactory.Preferences(this).GetBoolean("ShowCameraOnNewExpense")).Commit();
                            _fragment.PreferenceManager.FindPreference(EnableOCRKey).SharedPreferences.Edit().PutBoolean(EnableOCRKey, CoreFacade.Instance.Person.Preferences.UseOCR).Commit();
                            Finish();
                        }
                    });

                // Returning skips base.OnBackPressed; the activity closes only through Finish in
                // the OK branch.
                return;
            }

            // Use the default behaviour
            base.OnBackPressed();
        }

        /// <summary>
        /// Dirty tracking begins only once the options menu exists. Changes raised before
        /// OnCreateOptionsMenu leave _isDirty false and the save item hidden.
        /// </summary>
        public void SetIsDirty()
        {
            if (_saveItem != null)
            {
                _isDirty = true;
                _saveItem.SetVisible(true);
            }
        }

        #region preferences activity functions

        /// <summary>
        /// Shows the account preference screen and turns every relevant shared-preference change
        /// into an assignment on the parent activity's properties.
        /// </summary>
        public class AccountPreferenceFragment : PreferenceFragment, ISharedPreferencesOnSharedPreferenceChangeListener
        {
            /// <summary>
            /// Cast from Activity in OnCreate; this fragment only works inside
            /// AccountPreferencesActivity.
            /// </summary>
            AccountPreferencesActivity _parent;
            /// <summary>
            /// OnSharedPreferenceChanged ignores every event until this is set at the end of
            /// OnCreate.
            /// </summary>
            bool _initDone;
            protected int _selected_currency_index = -1;
            protected string[] _currency_options;
            protected string[] _date_format_options;

            /// <summary>
            /// Seeds the shared preferences before AddPreferencesFromResource so the inflated
            /// widgets show the current values. It then sets summaries and click handlers, and
            /// registers the change listener last.
            /// </summary>
            public override void OnCreate(Bundle savedInstanceState)
            {
                base.OnCreate(savedInstanceState);
                _parent = (AccountPreferencesActivity)Activity;
                // The property getters used here do not call SetIsDirty, so seeding leaves the
                // screen clean. The IBAN, BIC and date display keys are not seeded here.
                PreferenceManager.SharedPreferences.Edit().PutString(FirstNameKey, _parent.FirstName).PutString(LastNameKey, _parent.LastName)
                    .PutString(MobilePhoneKey, CoreFacade.Instance.Person.MobilePhone).PutBoolean(AutoCalculateTaxAmountKey, _parent.AutoCalculateTaxAmount)
                    .PutString(BankAccountNumberKey, _parent.BankAccountNumber).PutBoolean(UseOldCameraViewKey, _parent.UseOldCameraView)
                    .PutBoolean(ShowCameraOnNewExpenseKey, _parent.ShowCameraOnNewExpense).PutBoolean(EnableOCRKey, _parent.EnableOCR).Commit();
                AddPreferencesFromResource(Resource.Xml.account_preferences);
                FindPreference(FirstNameKey).Summary = _parent.FirstName;
                FindPreference(LastNameKey).Summary = _parent.LastName;
                FindPreference(MobilePhoneKey).Summary = CoreFacade.Instance.Person.MobilePhone;
                FindPreference(BankAccountNumberKey).Summary = _parent.BankAccountNumber;
                FindPreference(IBANNumberKey).Summary = _parent.IBANNumber;
                FindPreference(BICAddressKey).Summary = _parent.BICAddress;
                // Phone editing opens a dialog. If the number is accepted and SetPhoneNumber
                // returns true, it continues into the SMS code step.
                FindPreference(MobilePhoneKey).PreferenceClick += (s, e) => new DialogHelper(_parent.SupportFragmentManager, Activity, null).EditPhoneNumber(CoreFacade.Instance.Person.MobilePhone, async result =>
                {
                    if (result.Result == DialogHelper.DialogResult.OK && await CoreFacade.Instance.SetPhoneNumber(result.Number, result.Region))
                        AskForSMSVerificationCodeAndConfirm();
                });
                // The IBAN dialog checks input with IBANValidator. On OK, the chained assignment
                // sets the parent property first, which marks dirty, and then the summary.
                FindPreference(IBANNumberKey).PreferenceClick += (s, e) => new DialogHelper(_parent.SupportFragmentManager, Activity, null).EditValue("IBAN", _parent.IBANNumber, false, false, false, "", result =>
                {
                    if (result.Result == DialogHelper.DialogResult.OK)
                        FindPreference(IBANNumberKey).Summary = _parent.IBANNumber = result.Value1;
                }, new IBANValidator());
                // Same flow as the IBAN entry, using BICAddressValidator.
                FindPreference(BICAddressKey).PreferenceClick += (s, e) => new DialogHelper(_parent.SupportFragmentManager, Activity, null).EditValue("BIC", _parent.BICAddress, false, false, false, "", result =>
                {
                    if (result.Result == DialogHelper.DialogResult.OK)
                        FindPreference(BICAddressKey).Summary = _parent.BICAddress = result.Value1;
                }, new BICAddressValidator());
                FindPreference(DeleteAccountKey).PreferenceClick += (s, e) => DeleteAccountPressed();
                // Paired with the unregister call in OnDestroy.
                PreferenceManager.SharedPreferences.RegisterOnSharedPreferenceChangeListener(this);
                _initDone = true;
            }

            public override void OnResume()
            {
                // Sets the fragment view's background before base.OnResume runs.
                View.SetBackgroundColor(Resources.GetColor(Resource.Color.preference_fragment_background));
                base.OnResume();
            }

            public override void OnDestroy()
            {
                PreferenceManager.SharedPreferences.UnregisterOnSharedPreferenceChangeListener(this);
                base.OnDestroy();
            }

            public override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
            {
                // A result with request code 22 triggers CoreFacade.Instance.Sync(1, true). Every
                // other code goes straight to the base handler.
                if (requestCode == 22)
                {
                    CoreFacade.Instance.Sync(1, true);
                }
                base.OnActivityResult(requestCode, resultCode, data);
            }

            /// <summary>
            /// Routes a changed key to the matching parent property; the property setter marks the
            /// screen dirty. Keys without a preference on this screen are ignored because
            /// FindPreference returns null for them.
            /// </summary>
            public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
            {
                if (!_initDone)
                {
                    return;
                }

                Preference pref = PreferenceManager.FindPreference(key);

                if (pref == null)
                {
                    return;
                }

                if (key == AccountPreferencesActivity.FirstNameKey)
                {
                    // A missing key reads as an empty string. The summary then falls back to the
                    // localized placeholder instead of showing a blank line.
                    _parent.FirstName = sharedPreferences.GetString(key, "");
                    ((EditTextPreference)pref).Summary = string.IsNullOrEmpty(_parent.FirstName) ? StringResourceAccessor.GetString("FIRST_NAME_SETTINGS_SUMMARY") : _parent.FirstName;
                    return;
                }

                if (key == AccountPreferencesActivity.LastNameKey)
                {
                    _parent.LastName = sharedPreferences.GetString(key, "");
                    ((EditTextPreference)pref).Summary = string.IsNullOrEmpty(_parent.LastName) ? StringResourceAccessor.GetString("LAST_NAME_SETTINGS_SUMMARY") : _parent.LastName;
                    return;
                }

                if (key == AccountPreferencesActivity.AutoCalculateTaxAmountKey)
                {
                    _parent.AutoCalculateTaxAmount = sharedPreferences.GetBoolean(key, false);
                    return;
                }

                if (key == AccountPreferencesActivity.BankAccountNumberKey)
                {
                    // Accepts only digits or an empty string. For example, "12345" or "" updates
                    // the parent and the summary, while "12-34" shows an alert and leaves the
                    // parent value unchanged.
                    Regex validator = new Regex("^[0-9]+$|^$");
                    string accountNumber = sharedPreferences.GetString(key, "");
                    if (validator.IsMatch(accountNumber))
                    {
                        _parent.BankAccountNumber = accountNumber;
                        pref.Summary = _parent.BankAccountNumber;
                    }
                    else
                    {
                        new Helpers.Alert(StringResourceAccessor.GetString("INVALID_ACCOUNT_NUMBER"), StringResourceAccessor.GetString("VALIDATION_FAILED"), this.Activity);
                    }

                    return;
                }

                if (key == AccountPreferencesActivity.UseOldCameraViewKey)
                {
                    _parent.UseOldCameraView = sharedPreferences.GetBoolean(key, false);
                    return;
                }

                if (key == AccountPreferencesActivity.ShowCameraOnNewExpenseKey)
                {
                    _parent.ShowCameraOnNewExpense = sharedPreferences.GetBoolean(key, false);
                    return;
                }

                if (key == AccountPreferencesActivity.DateDisplayTypeKey)
                {
                    // The current parent value is the fallback, so a missing key leaves the date
                    // display type as it is, apart from marking dirty.
                    _parent.DateDisplayType = (DateDisplayType)sharedPreferences.GetInt(key, (int)_parent.DateDisplayType);
                    return;
                }

                if (key == AccountPreferencesActivity.EnableOCRKey)
                {
                    // No return follows because this is the last branch; unmatched keys fall
                    // through and change nothing.
                    _parent.EnableOCR = sharedPreferences.GetBoolean(key, false);
                }
            }

            /// <summary>
            /// Asks for the SMS code and confirms it with CoreFacade.Instance.ConfirmPhoneNumber. A
            /// non-empty returned number is stored as verified and the person is saved at once,
            /// outside the activity's save button.
            /// </summary>
            protected void AskForSMSVerificationCodeAndConfirm()
            {
                DialogHelper helper = new DialogHelper(_parent.SupportFragmentManager, Activity, null);
                helper.EditValue(StringResourceAccessor.GetString("VERIFICATION_CODE_TEXT"), "", true, false, false, StringResourceAccessor.GetString("VERIFICATION_CODE"),
                        async delegate (DialogHelper.EditResult innerResult)
                        {
                            if (innerResult.Result == DialogHelper.DialogResult.OK)
                            {
                                try
                                {
                                    string phoneNumber = await CoreFacade.Instance.ConfirmPhoneNumber(innerResult.Value1);

                                    // An empty result and a thrown exception both show the same
                                    // incorrect-code alert.
                                    if (!string.IsNullOrEmpty(phoneNumber))
                                    {
                                        CoreFacade.Instance.Person.MobilePhone = phoneNumber;
                                        CoreFacade.Instance.Person.MobilePhoneVerified = true;
                                        // Uses a different UpdatePerson flag combination than the
                                        // save menu action.
                                        CoreFacade.Instance.UpdatePerson(true, false, false);
                                    }
                                    else
                                    {
                                        new Helpers.Alert(StringResourceAccessor.GetString("INCORRECT_ACTIVATION_CODE_ENTERED"),
                                            StringResourceAccessor.GetString("INCORRECT_ACCOUNT_INFORMATION"), Activity);
                                    }
                                }
                                catch (System.Exception)
                                {
                                    new Helpers.Alert(StringResourceAccessor.GetString("INCORRECT_ACTIVATION_CODE_ENTERED"),
                                        StringResourceAccessor.GetString("INCORRECT_ACCOUNT_INFORMATION"), Activity);
                                }
                            }
                        },
                        null
                        );
            }

            /// <summary>
            /// Deletion runs only after the user confirms the dialog with OK.
            /// </summary>
            protected void DeleteAccountPressed()
            {
                DialogHelper helper = new DialogHelper(_parent.SupportFragmentManager, Activity, null);
                helper.AskForConfirmation(StringResourceAccessor.GetString("DELETE_ACCOUNT"),
                                          StringResourceAccessor.GetString("CONFIRM_DELETE_ACCOUNT"),
                                          StringResourceAccessor.GetString("DELETE_ACCOUNT"),
                                          StringResourceAccessor.GetString("CANCEL"),
                                          delegate (DialogHelper.AskResult result)
                                          {
                                              if (result.Result == DialogHelper.DialogResult.OK)
                                              {
                                                  doDeleteAccount();
                                              }
                                          }
                                          );
            }

            /// <summary>
            /// Declared async void, so the confirmation callback that calls it does not wait for
            /// it. The outcome is reported only through the follow-up dialogs.
            /// </summary>
            async void doDeleteAccount()
            {
                if (await CoreFacade.Instance.DeleteAccount())
                {
                    DialogHelper helper = new DialogHelper(_parent.SupportFragmentManager, Activity, null);
                    helper.AskForConfirmation(StringResourceAccessor.GetString("DELETE_ACCOUNT"),
                                          StringResourceAccessor.GetString("ACCOUNT_SUCCESSFULLY_DELETED"),
                                          StringResourceAccessor.GetString("OK"),
                                          delegate (DialogHelper.AskResult result)
                                          {
                                              // After a successful deletion, dismissing the dialog
                                              // closes the activity and then starts
                                              // CoreFacade.Instance.Sync(1, true).
                                              _parent.Finish();
                                              CoreFacade.Instance.Sync(1, true);
                                          }
                                          );
                }
                else
                {
                    DialogHelper helper = new DialogHelper(_parent.SupportFragmentManager, Activity, null);
                    // On failure the dialog only informs the user; its empty callback keeps the
                    // screen open.
                    helper.AskForConfirmation(StringResourceAccessor.GetString("DELETE_ACCOUNT"),
                                          StringResourceAccessor.GetString("ACCOUNT_NOT_DELETED"),
                                          StringResourceAccessor.GetString("OK"),
                                          delegate (DialogHelper.AskResult result)
                                          {
                                          }
                                          );
                }
            }
        }
        #endregion
    }
}

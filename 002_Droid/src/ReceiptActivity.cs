/*
 * Hosts the screen for viewing and editing one expense record and its receipt, with a sliding
 * panel of script-driven custom field editors above a receipt image or rendered web view. Editor
 * views are kept in a table keyed by field definition Id. The script callbacks PropertyChanged and
 * PropertyStatusChanged look up that table to push new values, visibility, spinners and enabled
 * state onto the matching controls, always on the UI thread. When the scripts report affected
 * identifiers, the table is cleared and the UI is built again. User actions write back into the
 * record or CoreFacade and mark the screen dirty; these include picking a search result, tapping a
 * field's right-hand clear icon, answering a confirmation dialog and loading an external receipt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.Design.Widget;
using Com.Sothree.Slidinguppanel;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.jint;

namespace com.torrolix.mobile.droid
{
    [Activity(Label = "", Icon = "@drawable/icon", Theme = "@style/SparaKvittot.Theme7.Back.No.ActionBar", ScreenOrientation = ScreenOrientation.SensorPortrait)]
    public partial class ReceiptActivity : BaseAppcompatActivity, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
    {
        private Application _app;

        //Scaned Document
        private View _receiptPicRoot;
        private ScrollView _slidingTopView;
        private LinearLayout _slidingTopViewContentView;
        private LinearLayout _dragView;
        private LinearLayout _headerDragView;
        SlidingUpPanelLayout _slidingPanel;
        private Android.Webkit.WebView _receiptWebView;
        /// <summary>
        /// Maps a custom field definition Id to the root view of its editor. Each view's Tag is
        /// expected to be a CustomFieldDefinitionTag. PropertyChanged and PropertyStatusChanged
        /// touch only definitions whose Id is present here, so a definition without an entry is
        /// ignored.
        /// </summary>
        private readonly Hashtable _views = new Hashtable();
        /// <summary>
        /// Starts as true; this member gives no sign that anything reassigns it.
        /// </summary>
        private bool _useOldPhotoActivity = true;
        private WebViewWithSpinnerInDecoreView _attachmentPreviewWebView;
        private Hashtable _bitmapAndKeysTable = new Hashtable();

        /// <summary>
        /// Starts at -1 until an attachment is chosen. It is saved and restored under
        /// CurrentAttachmentIdKey.
        /// </summary>
        private int _currentAttachmentId = -1;
        private string _photoAbsolutePath = "";
        /// <summary>
        /// Runtime permissions the screen works with: external storage writing and the camera.
        /// </summary>
        private string[] _myPermissions = new string[] { "android.permission.WRITE_EXTERNAL_STORAGE", "android.permission.CAMERA" };
        private ImageView _dragImage;
        private ImageView _storeIcon;
        private TextView _storeName;
        private ImageView _receiptPictureAdd;
        private IMenu _menu;
        private IMenuItem _menuSave;
        private ProgressDialog _progressDlg;
        private ProgressBar _progressBar;
        private Helpers.SKSnackBar _snackBarOCRScanning;
        private GridLayout _gridLayout;
        private ImageView _saveButtonWhite, _saveButtonBlack, _moreOptionsWhite, _moreOptionsBlack, _arrowBackWhite, _arrowBackBlack;
        private Android.Support.V7.Widget.Toolbar _toolBar;
        /// <summary>
        /// Receives the events forwarded by Synchronized.
        /// </summary>
        private SynchronizedHelper _syncHelper;

        private ReceiptVerification _verification;
        /// <summary>
        /// _record is the object that the script callbacks, ExternalReceiptLoaded and
        /// JsonIfyContainer read and change. _receipt is used only as a fallback source for the
        /// store name in TEXT fields.
        /// </summary>
        private Receipt _receipt;
        private ExpenseRecord _record;
        private ExpenseReport _expenseReport;
        private ExpenseReport _expenseReportIn;
        private Store _currentStore = null;
        private bool _newExpense;
        private bool _readOnly;
        private bool _disableOrganizationChange;
        private bool _disableExpenseReportChange;
        private bool _restoredFromSavedInstance;

        private string _organizationId;
        private string _cardTransactionId;
        private string _categoryId;
        private string _incomingCategoryId;
        private string _expenseId;
        private string _receiptId;
        private int _receiptIdentifier;
        private int _currentAttachmentRow;
        private int _currentAttachmentCol;
        private int _currentRequestCode;
        private Intent _currentRequestData;
        /// <summary>
        /// Set through SetDirty by every user edit handled here. It is saved under IsDirtyKey so
        /// that unsaved changes survive recreation.
        /// </summary>
        private bool _isDirty;
        private ExpenseReport _newExpenseReport;
        private string _latestRepCompanyUsed;
        /// <summary>
        /// Decides how TEXT fields get their text: in a RECEIPT container, an empty selected value
        /// falls back to the receipt's store name.
        /// </summary>
        private CustomFieldContainerType _containerType;
        private bool _isCustomerCreated;

        List<ExpenseCategory> _suggestedCategories = null;
        /// <summary>
        /// The definition most recently flagged SetActive in PropertyChanged. PropertyStatusChanged
        /// does not update it.
        /// </summary>
        CustomFieldDefinition _activeDefinition = null;

        // Handle adding of attachments after the activity has been destroyed
        private bool _handleAddAttachment = false;
        // Handle adding of new expense receipts after the activity has been destroyed
        private bool _newRecordReceived = false;

        #region Restore keys   
        /// <summary>
        /// Bundle keys for saving and restoring instance state. Each string must stay the same
        /// between saving and reading back, or the stored value is lost.
        /// </summary>
        const string NewExpenseReportKey = "NewExpenseReportKey";
        const string ExpenseRecordKey = "ExpenseReportKey";
        const string PhotoPathKey = "PhotoPathKey";
        const string CurrentAttachmentHolderKey = "CurrentAttachmentHolderKey";
        const string CurrentAttachmentColKey = "CurrentAttachmentColKey";
        const string CurrentAttachmentIdKey = "CurrentAttachmentIdKey";
        const string CurrentAttachmentRowKey = "CurrentAttachmentRowKey";
        const string CurrentRequestCodeKey = "CurrentRequestCodeKey";
        const string CurrentRequestDataKey = "CurrentRequestDataKey";
        #endregion
        /// <summary>
        /// Further bundle keys for the pending-attachment flag, the pending-new-record flag, the
        /// dirty flag and the last company used for a representation guest.
        /// </summary>
        const string CurrentHandleAttachmentKey = "CurrentHandleAttachmentKey";
        const string CurrentHandleNewExpenseRecordKey = "CurrentHandleNewExpenseRecordKey";
        const string IsDirtyKey = "IsDirtyKey";
        const string LastRepCompanyUsedKey = "LastRepCompanyUsedKey";
        //Lifecycle keys
        const string PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_ROA = "PrefKeyAskedForPermissionDeniedROA";

        // OCR+fillmap support
        CancellationTokenSource _ocrCancellationTokenSource = null;

        private string[] _representation_types;
        List<CustomRepresentationType> _customRepresentationTypes;
        bool _useCustomRepresentationTypes;

        #region AttachmentHolder variables
        AttachmentHolder _currentAttachmentHolder;
        #endregion

        bool _receiptHasImage;

        private IList<CustomFieldDefinition> _customFieldList;
        private ExpenseCategory _category;
        private string _representationType;
        private CustomFieldDefinition _categoryFieldDefinition;
        protected bool _showCameraRequest;
        protected bool _expenseTimeout;
        protected bool _expenseRefund;
        private bool _hasCamera;
        private bool _hasAllRequiredPermissions;
        private bool _hasStoragePermission;
        private bool _hasCameraPermission;
        private bool _askedForPermissionsDenied;
        private int _itemsPerRow;
        private int _heightPerItem;
        private int _widthPerItem;
        private int _eachSpaceWidth;
        /// <summary>
        /// Fixed anchor position handed to the sliding panel.
        /// </summary>
        private const float _anchorPoint = 0.6f;

        /// <summary>
        /// Logs creation; all real setup happens in OnCreate.
        /// </summary>
        public ReceiptActivity()
        {
            Utilities.WriteLine("Creating ReceiptActivity");
        }

        /// <summary>
        /// Logs when the garbage collector finalises the managed object, which can be long after
        /// the Android activity is destroyed.
        /// </summary>
        ~ReceiptActivity()
        {
            Utilities.WriteLine("Killing ReceiptActivity");
        }

        /// <summary>
        /// The layout is inflated first so that Finish can run on a fully created activity. If the
        /// application already saw an unauthentication event, the activity closes at once. In that
        /// case it never subscribes to UnauthorizedAccess and never runs OnCreateInternal, so none
        /// of the later setup exists.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.receipt_activity);
            if (Application.TheApplication.GotUnAuthenticationEvent)
            {
                Finish();
                return;
            }
            Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;
            OnCreateInternal(savedInstanceState);
        }

        /// <summary>
        /// Event handler that passes the sender and arguments unchanged to the synchronisation
        /// helper.
        /// </summary>
        void Synchronized(object sender, EventArgs e)
        {
            _syncHelper.Delegate(sender, e);
        }

        #region IJintScriptCallback implementation

        /// <summary>
        /// Only a non-empty AffectedIdentifiers list triggers a rebuild; null or empty leaves the
        /// UI as it is. The map is cleared before InitUI runs, so lookups from the property
        /// callbacks cannot reach views from before the rebuild. Both steps run on the UI thread
        /// because they touch views. The cast uses 'as', so the arguments are expected to be
        /// UpdateFinishedEventArgs.
        /// </summary>
        public void HandleCustomScriptsUpdated(object sender, EventArgs args)
        {
            var eventArgs = args as UpdateFinishedEventArgs;
            if (eventArgs.AffectedIdentifiers != null && eventArgs.AffectedIdentifiers.Count > 0)
            {
                Helpers.SafeRunOnUiThread(this, () =>
                {
                    _views.Clear();
                    InitUI();
                });
            }
        }

        /// <summary>
        /// Nothing changes unless PrepareFromExternalReceipt reports success and the verification
        /// has a content list. In that case it drops the old receipt-verification attachments,
        /// switches the receipt area between the rendered web view and the add-picture button, and
        /// marks the record dirty.
        /// </summary>
        public void ExternalReceiptLoaded(object receipt)
        {
            Utilities.WriteLine("ExternalReceiptLoaded called");

            if (CoreFacade.Instance.PrepareFromExternalReceipt(_record, receipt))
            {
                if (_record.ReceiptVerification.Content != null)
                {
                    // Walks backwards so that removing an item shifts only indices already
                    // visited. For example, with three items where items 0 and 2 match, index 2 is
                    // removed first and index 0 is still valid afterwards.
                    for (int i = _record.ReceiptVerification.Content.Count - 1; i >= 0; i--)
                    {
                        var content = _record.ReceiptVerification.Content[i];
                        if (content.Type == Content.AttachmentType.RECEIPT_VERIFICATION)
                            _record.ReceiptVerification.Content.Remove(content);
                    }

                    if (!String.IsNullOrEmpty(_record.ReceiptVerification.ReceiptRenderUrl))
                    {
                        // The render URL is loaded with authentication added. After that the
                        // receipt counts as having an image, so the add-picture button is hidden
                        // in favour of the web view.
                        WebViewLoadUrlHelper.LoadUrlWithAuthentication( ref _receiptWebView, _record.ReceiptVerification.ReceiptRenderUrl, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, true);

                        _receiptHasImage = true;
                        _receiptPictureAdd.Visibility = ViewStates.Gone;
                        _receiptWebView.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        _receiptHasImage = false;
                        _receiptPictureAdd.Visibility = ViewStates.Visible;
                        // Invisible rather than Gone keeps the web view's space in the layout.
                        // Loading an empty URL replaces any receipt that was shown before.
                        _receiptWebView.Visibility = ViewStates.Invisible;
                        _receiptWebView.LoadUrl("");
                    }
                        
                    // Reached only when the content list exists, so a successful prepare with null
                    // content does not mark the screen dirty.
                    SetDirty();
                }           
            }
        }

        /// <summary>
        /// Always allows the change; the definitions are not examined.
        /// </summary>
        public bool BeforePropertyChanged(object[] objDefinitions)
        {
            return true;
        }

        /// <summary>
        /// Pushes script-changed field values onto their editors. For each definition that has a
        /// view, it sets the view's visibility, stores the new definition in the view's tag and
        /// then updates the controls that the control type needs. Types outside the switch get only
        /// the visibility and tag update.
        /// </summary>
        public void PropertyChanged(object[] objDefinitions)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                IList<CustomFieldDefinition> customFieldDefinitions = JintHelper.ParseCustomFieldDefinitions(objDefinitions);
                Utilities.WriteLine("PropertyChanged called for {0}", customFieldDefinitions[0].Name);
                for (int i = 0; i < customFieldDefinitions.Count; i++)
                {
                    CustomFieldDefinition definition = customFieldDefinitions[i];
                    string key = definition.Id;

                    if (_views.Contains(key))
                    {
                        var view = _views[key] as View;
                        if (definition.Hidden)
                        {
                            view.Visibility = ViewStates.Gone;
                        }
                        else
                        {
                            view.Visibility = ViewStates.Visible;
                        }

                        var tag = view.Tag as CustomFieldDefinitionTag;
                        tag.CustomFieldDefinition = definition;
                        TextInputLayout subView;
                        switch (tag.CustomFieldDefinition.ControlType)
                        {
                            case CustomFieldControlType.TEXT:
                            case CustomFieldControlType.CARD_TRANSACTION:
                            case CustomFieldControlType.LIST:
                            case CustomFieldControlType.DATE:
                            case CustomFieldControlType.DATE_TIME:
                            case CustomFieldControlType.INTEGER:
                            case CustomFieldControlType.EMAIL:
                            case CustomFieldControlType.VERIFICATION_NUMBER:
                            case CustomFieldControlType.DOUBLE:
                            case CustomFieldControlType.STORE:
                                // Only this callback sets DoSave to false; PropertyStatusChanged
                                // leaves it as it is.
                                tag.DoSave = false;
                                subView = tag.SubView as TextInputLayout;
                                // CARD_TRANSACTION fields skip this block and take their text from
                                // the record's card transaction further down.
                                if (subView != null && tag.CustomFieldDefinition.ControlType != CustomFieldControlType.CARD_TRANSACTION)
                                {
                                    // An active field gets staggered posts: the panel is anchored
                                    // at 500 ms, the soft keyboard is shown at 700 ms and the
                                    // field takes focus at 900 ms. This order lets the panel be
                                    // opened before the keyboard appears and focus lands on a
                                    // field that can be seen.
                                    if (definition.SetActive)
                                    {
                                        _activeDefinition = definition;

                                        subView.PostDelayed(() =>
                                        {
                                            // hack to open up the editor when popping up a new accounting dimension page
                                            _slidingPanel.SetPanelState(SlidingUpPanelLayout.PanelState.Anchored);
                                        }, 500);

                                        subView.PostDelayed(() =>
                                        {
                                            Helpers.ShowSoftKeyboard(this);
                                        }, 700);

                                        subView.PostDelayed(() =>
                                        {
                                            subView.RequestFocus();
                                        }, 900);
                                    }

                                    if (definition.ShowSpinner)
                                    {
                                        tag.ProgressBar.Visibility = ViewStates.Visible;
                                    }
                                    else
                                        tag.ProgressBar.Visibility = ViewStates.Gone;
                                    // The right-hand icon shows only when the value matches OCR
                                    // (EqualsOcrValue is 1). Invisible rather than Gone keeps its
                                    // space so the field's width does not jump.
                                    if (definition.EqualsOcrValue == 1 && tag.RightImageView != null)
                                    {
                                        tag.RightImageView.Visibility = ViewStates.Visible;
                                    }
                                    else if (tag.RightImageView != null)
                                    {
                                        tag.RightImageView.Visibility = ViewStates.Invisible;
                                    }
                                    if (tag.CustomFieldDefinition.ControlType == CustomFieldControlType.DATE)
                                    {
                                        subView.EditText.Text = definition.DateInLocalTime;
                                    }
                                    else if (tag.CustomFieldDefinition.ControlType == CustomFieldControlType.DATE_TIME)
                                    {
                                        subView.EditText.Text = definition.DateTimeInLocalTime;
                                    }
                                    else if (tag.CustomFieldDefinition.ControlType == CustomFieldControlType.TEXT && _containerType == CustomFieldContainerType.RECEIPT)
                                    {
                                        subView.EditText.Text = definition.SelectedValue != null ? definition.SelectedValue : _receipt?.StoreName;
                                    }
                                    else
                                    {
                                        subView.EditText.Text = definition.SelectedValue;
                                    }
                                    if (definition.Hidden)
                                    {
                                        tag.RootView.Visibility = ViewStates.Gone;
                                    }
                                    else
                                    {
                                        tag.RootView.Visibility = ViewStates.Visible;
                                    }
                                    // Puts the cursor at the end of the new text, but only when a
                                    // selected value was supplied.
                                    if (definition.SelectedValue != null)
                                    {
                                        subView.EditText.SetSelection(subView.EditText.Text.Length);
                                    }
                                }
                                // Runs for every type in this group, CARD_TRANSACTION included.
                                subView.EditText.Enabled = !definition.Disabled;

                                if (tag.CustomFieldDefinition.ControlType == CustomFieldControlType.CARD_TRANSACTION)
                                {
                                    if (definition.Hidden)
                                    {
                                        tag.RootView.Visibility = ViewStates.Gone;
                                    }
                                    else
                                    {
                                        tag.RootView.Visibility = ViewStates.Visible;
                                    }
                                    // With a card transaction, the field shows its POS name. A
                                    // private one gets the localized PRIVATE label added in
                                    // brackets; for example, POS name "Cafe" becomes "Cafe (" +
                                    // label + ")".
                                    if (_record.ReceiptVerification.CardTransaction != null)
                                    {
                                        if (_record.ReceiptVerification.CardTransaction.IsPrivate)
                                        {
                                            subView.EditText.Text = _record.ReceiptVerification.CardTransaction.PosName + " (" + StringResourceAccessor.GetString("PRIVATE") + ")";
                                        }
                                        else
                                        {
                                            subView.EditText.Text = _record.ReceiptVerification.CardTransaction.PosName;
                                        }
                                    }
                                }
                               
                                break;
                            case CustomFieldControlType.LIST_SEARCHABLE:
                                subView = tag.SubView as TextInputLayout;
                                subView.EditText.Enabled = !definition.Disabled;
                                subView.EditText.Text = definition.SelectedValue;
                                // A hint error is added to the placeholder in brackets; for
                                // example, placeholder "Project" with error "required" gives the
                                // hint "Project (required)".
                                if (!String.IsNullOrEmpty(definition.HintError))
                                {
                                    subView.Hint = definition.Placeholder + " (" + definition.HintError + ")";
                                }
                                else
                                {
                                    subView.Hint = definition.Placeholder;
                                }

                                break;
                            // Category fields update only the spinner and the OCR-match icon;
                            // their text is left as it is.
                            case CustomFieldControlType.EXPENSE_CATEGORY:
                                if (definition.ShowSpinner)
                                {
                                    tag.ProgressBar.Visibility = ViewStates.Visible;
                                }
                                else
                                    tag.ProgressBar.Visibility = ViewStates.Gone;
                                if (definition.EqualsOcrValue == 1 && tag.RightImageView != null)
                                {
                                    tag.RightImageView.Visibility = ViewStates.Visible;
                                }
                                else if (tag.RightImageView != null)
                                {
                                    tag.RightImageView.Visibility = ViewStates.Invisible;
                                }
                                break;
                        }
                    }

                }
            });
        }

        /// <summary>
        /// Works like PropertyChanged but updates state only: visibility, enabled state, spinner
        /// and OCR-match icon. It writes no text or hint and does not touch DoSave or
        /// _activeDefinition.
        /// </summary>
        public void PropertyStatusChanged(object[] objDefinitions)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                IList<CustomFieldDefinition> customFieldDefinitions = JintHelper.ParseCustomFieldDefinitions(objDefinitions);
                Utilities.WriteLine("PropertyStatusChanged called for {0}", customFieldDefinitions[0].Name);
                for (int i = 0; i < customFieldDefinitions.Count; i++)
                {
                    CustomFieldDefinition definition = customFieldDefinitions[i];

                    string key = definition.Id;
                    if (_views.Contains(key))
                    {

                        var view = _views[key] as View;
                        if (definition.Hidden)
                        {
                            view.Visibility = ViewStates.Gone;
                        }
                        else
                        {
                            view.Visibility = ViewStates.Visible;
                        }
                        var tag = view.Tag as CustomFieldDefinitionTag;
                        tag.CustomFieldDefinition = definition;
                        TextInputLayout subView;


                        switch (tag.CustomFieldDefinition.ControlType)
                        {
                            case CustomFieldControlType.TEXT:
                            case CustomFieldControlType.CARD_TRANSACTION:
                            case CustomFieldControlType.LIST:
                            case CustomFieldControlType.DATE:
                            case CustomFieldControlType.DATE_TIME:
                            case CustomFieldControlType.INTEGER:
                            case CustomFieldControlType.EMAIL:
                            case CustomFieldControlType.VERIFICATION_NUMBER:
                            case CustomFieldControlType.DOUBLE:
                            case CustomFieldControlType.STORE:
                                subView = tag.SubView as TextInputLayout;
                                if (subView != null && tag.CustomFieldDefinition.ControlType != CustomFieldControlType.CARD_TRANSACTION)
                                {
                                    if (definition.SetActive)
                                    {
                                        // Here the panel is fully expanded at 500 ms rather than
                                        // anchored as in PropertyChanged. The keyboard follows at
                                        // 700 ms and focus at 900 ms.
                                        subView.PostDelayed(() =>
                                        {
                                            // hack to open up the editor when popping up a new accounting dimension page
                                            _slidingPanel.SetPanelState(SlidingUpPanelLayout.PanelState.Expanded);
                                        }, 500);

                                        subView.PostDelayed(() =>
                                        {
                                            Helpers.ShowSoftKeyboard(this);
                                        }, 700);

                                        subView.PostDelayed(() =>
                                        {
                                            subView.RequestFocus();
                                        }, 900);
                                    }

                                    if (definition.ShowSpinner)
                                    {
                                        tag.ProgressBar.Visibility = ViewStates.Visible;
                                    }
                                    else
                                        tag.ProgressBar.Visibility = ViewStates.Gone;
                                    if (definition.EqualsOcrValue == 1 && tag.RightImageView != null)
                                    {
                                        tag.RightImageView.Visibility = ViewStates.Visible;
                                    }
                                    else if (tag.RightImageView != null)
                                    {
                                        tag.RightImageView.Visibility = ViewStates.Invisible;
                                    }

                                    if (definition.Hidden)
                                    {
                                        tag.RootView.Visibility = ViewStates.Gone;
                                    }
                                    else
                                    {
                                        tag.RootView.Visibility = ViewStates.Visible;
                                    }
                                }
                                subView.EditText.Enabled = !definition.Disabled;

                                if (tag.CustomFieldDefinition.ControlType == CustomFieldControlType.CARD_TRANSACTION)
                                {
                                    if (definition.Hidden)
                                    {
                                        tag.RootView.Visibility = ViewStates.Gone;
                                    }
                                    else
                                    {
                                        tag.RootView.Visibility = ViewStates.Visible;
                                    }
                                }

                                break;
                            // Searchable lists get only their enabled state updated here; text and
                            // hint are left as they are.
                            case CustomFieldControlType.LIST_SEARCHABLE:
                                subView = tag.SubView as TextInputLayout;
                                subView.EditText.Enabled = !definition.Disabled;

                                break;
                            case CustomFieldControlType.EXPENSE_CATEGORY:
                                if (definition.ShowSpinner)
                                {
                                    tag.ProgressBar.Visibility = ViewStates.Visible;
                                }
                                else
                                    tag.ProgressBar.Visibility = ViewStates.Gone;
                                if (definition.EqualsOcrValue == 1 && tag.RightImageView != null)
                                {
                                    tag.RightImageView.Visibility = ViewStates.Visible;
                                }
                                else if (tag.RightImageView != null)
                                {
                                    tag.RightImageView.Visibility = ViewStates.Invisible;
                                }
                                break;
                        }
                    }

                }

            });

        }

        /// <summary>
        /// Does nothing when no definition matches the key. Otherwise it shows a dialog titled with
        /// the definition's name. OK marks the screen dirty, refreshes the options menu and reports
        /// true to CoreFacade; CANCEL reports false. Any other dialog result sends no response.
        /// </summary>
        public void Confirm(string definitionId, string dialogText)
        {
            Utilities.WriteLine("Confirm");
            CustomFieldDefinition definition = CoreFacade.Instance.GetCustomFieldByKey(definitionId);
            if (definition != null)
            {
                var dialogHelper = new DialogHelper(SupportFragmentManager, this);
                dialogHelper.AskForConfirmation(CoreFacade.Instance.GetCustomFieldDefinitionName(definition),
                                    dialogText,
                                    StringResourceAccessor.GetString("OK"),
                                    StringResourceAccessor.GetString("CANCEL"),
                                    (result) =>
                                    {
                                        if (result.Result == DialogHelper.DialogResult.OK)
                                        {
                                            SetDirty();
                                            InvalidateOptionsMenu();
                                            CoreFacade.Instance.OnClickResponse(definition, true);
                                        }
                                        else if (result.Result == DialogHelper.DialogResult.CANCEL)
                                        {
                                            CoreFacade.Instance.OnClickResponse(definition, false);
                                        }
                                    });
            }

        }

      
        /// <summary>
        /// Serialises _record. By default PopulateContainer is called on the record first; passing
        /// false serialises the record as it already stands.
        /// </summary>
        public string JsonIfyContainer(bool includeImages, bool populateContainerObject = true)
        {
            if (populateContainerObject)
            {
                CoreFacade.Instance.PopulateContainer(_record);
            }
            return com.torrolix.mobile.core.SAL.Helpers.SerializeAll(_record);
        }
        #endregion


        #region ListView

        /// <summary>
        /// Handles a tap on a search result, using the search items stored in the tapped view's
        /// tag. Positions outside the list are ignored.
        /// </summary>
        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            CustomFieldDefinitionTag tag = view.Tag as CustomFieldDefinitionTag;

            // For a REPRESENTATION field, the item's RealValue becomes the guest's company and its
            // Id becomes the guest's name, and both editors show the new values. The search items
            // are cleared after use. If the tag holds no GuestHolder, nothing happens, because the
            // general branch below is not tried.
            if (tag != null && tag.CustomFieldDefinition.ControlType == CustomFieldControlType.REPRESENTATION && position < tag.SearchItems.Count)
            {
                GuestHolder holder = tag.Tag as GuestHolder;
                if (holder != null)
                {
                    SearchItem si = tag.SearchItems[position];
                    holder.Guest.Company = si.RealValue;
                    holder.Guest.Name = si.Id;
                    (tag.SubView as TextInputLayout).EditText.Text = holder.Guest.Company;
                    (tag.RootView as TextInputLayout).EditText.Text = holder.Guest.Name;
                    tag.SearchItems.Clear();

                    Helpers.HideSoftKeyboard(this);
                    SetDirty();
                }
            }
            else if (tag != null && tag.SearchItems != null && position < tag.SearchItems.Count)
            {
                SearchItem si = tag.SearchItems[position];
                // For other lists, the chosen item's Id, Value and SortOrder become the field's
                // selected value through SetListValue.
                CustomFieldValueTag value = new CustomFieldValueTag() { Id = si.Id, Value = si.Value, SortOrder = si.SortOrder };
                SetListValue(tag.CustomFieldDefinition, value);
                Helpers.HideSoftKeyboard(this);
                Utilities.WriteLine("Position selected: {0}", si.Value);

            }


        }

        #endregion

        #region touch

        /// <summary>
        /// Handles touches on field editors that have a CustomFieldDefinitionTag. A touch on the
        /// right-hand compound drawable clears the field. On Android P and later, a touch released
        /// on an empty searchable list reruns its filter. Views without a tag are passed through
        /// untouched.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            CustomFieldDefinitionTag tag = (v.Tag as CustomFieldDefinitionTag);
            AutoCompleteTextView autoCompleteTextView = (v as AutoCompleteTextView);
            if(tag != null)
            {
                var editText = (v as EditText);
                // Index of the right-hand drawable in the array from GetCompoundDrawables, which
                // is ordered left, top, right, bottom.
                const int DRAWABLE_RIGHT = 2;
                // Counts as a hit on the right-hand icon when the touch X is at least Right minus
                // the icon width; for example, Right 1000 and icon width 60 give a hit at x 940 or
                // more.
                if (e.RawX >= (editText.Right - editText.GetCompoundDrawables()[DRAWABLE_RIGHT].Bounds.Width()))
                {

                    // Only the release clears the field. Returning true for every event in the
                    // icon area, down and move included, keeps the editor from handling those
                    // touches itself.
                    if (e.Action == MotionEventActions.Up)
                    {
                        editText.Text = "";
                        SetDirty();
                        // For LIST and LIST_SEARCHABLE, the selected item is cleared too. An empty
                        // value tag with SortOrder -1 is then sent through SetListValue so that
                        // the stored selection matches the blank text.
                        if (tag.CustomFieldDefinition.ControlType == CustomFieldControlType.LIST_SEARCHABLE || tag.CustomFieldDefinition.ControlType == CustomFieldControlType.LIST)
                        {
                            tag.CustomFieldDefinition.selectedItem = null;
                            CustomFieldValueTag value = new CustomFieldValueTag() { Id = null, Value = null, SortOrder = -1 };
                            SetListValue(tag.CustomFieldDefinition, value);
                        }
                    }

                    return true;
                }
                else if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P &&
                        autoCompleteTextView != null &&
                        e.Action == MotionEventActions.Up &&
                        autoCompleteTextView.EditableText.Length() == 0 &&
                        tag.CustomFieldDefinition.ControlType == CustomFieldControlType.LIST_SEARCHABLE)
                {
                    // Runs the adapter's search filter with an empty query when the empty field is
                    // released.
                    SearchViewAdapter.SearchFilter filter = (SearchViewAdapter.SearchFilter)((SearchViewAdapter)autoCompleteTextView.Adapter).Filter;
                    filter.Search("");
                }
                // Returning false lets the view handle the touch normally outside the icon area.
                return false;
            }
            return false;
        }

        #endregion
    }
}

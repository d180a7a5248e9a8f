/*
 * Sets up the receipt and expense editing screen. It reads the intent extras and any saved
 * instance state, loads the expense record, and wires the views and handlers. It then shows the
 * receipt either from a server render URL or from a local image file, and may end by opening the
 * camera or a delete confirmation. _containerType, set from an intent flag, decides whether
 * _record (expense record) or _receipt (receipt) is the source for the receipt content and its
 * URL. _receiptHasImage, _isDirty and _newRecordReceived are shared with the click and panel
 * handlers registered here. Two icon sets (white and black) swap visibility as the sliding panel
 * moves between anchored and expanded. DisplayReceiptContent builds the authenticated render URL,
 * and PrepareExpenseAsync moves PrepareExpense onto a thread-pool thread.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Linq;
using Java.IO;
using Android.Graphics;
using Android.Text;
using Android.Support.V4.Widget;
using System.IO;
using Android.Provider;
using Android.Support.V4.Content;
using Com.Sothree.Slidinguppanel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.Support.V4.App;
using Android.Support.Design.Widget;
using Java.Util;
using Android.Support.V7.App;
using Android.Views.Animations;
using Android.Media;
using System.Text;
using Android.Support.V7.Widget;
using Android.Support.V4.View;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
    public partial class ReceiptActivity : BaseAppcompatActivity, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
    {
        /// <summary>
        /// Runs as async void, so each await returns control to Android mid-setup, and exceptions
        /// thrown after an await are not seen by the caller. The progress dialog shown first stays
        /// up until the explicit Dismiss near the end.
        /// </summary>
        protected async void OnCreateInternal(Bundle savedInstanceState)
        {
            // Registers this activity as the script callback before any expense data is loaded.
            CoreFacade.Instance.SetJintCallback(this);
            _slidingPanel = FindViewById<SlidingUpPanelLayout>(Resource.Id.slidingPanel);
            // The panel starts anchored, which is the state in which the white icon set is shown.
            _slidingPanel.SetPanelState(SlidingUpPanelLayout.PanelState.Anchored);

            _progressDlg = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressDlg.Indeterminate = true;
            // Not cancelable, so the user cannot dismiss it while the awaited loads below are
            // still running.
            _progressDlg.SetCancelable(false);
            _progressDlg.SetMessage(StringResourceAccessor.GetString("MSG_LOADING_DATA"));
            _progressDlg.Show();

            _slidingTopView = FindViewById<ScrollView>(Resource.Id.slidingTopView);
            _slidingTopViewContentView = FindViewById<LinearLayout>(Resource.Id.slidingTopViewContentView);
            _dragImage = FindViewById<ImageView>(Resource.Id.dragImage);
            _dragImage.SetImageResource(Resource.Drawable.slider_btn_down);
            _storeIcon = FindViewById<ImageView>(Resource.Id.detail_storeIcon);
            // Tapping either the store icon or the store name asks for confirmation before
            // clearing the store.
            _storeIcon.Click += delegate
            {
                ConfirmRemoveStore();
            };
            _storeName = FindViewById<TextView>(Resource.Id.detail_storeName);
            _storeName.SetTextColor(Android.Graphics.Color.Black);
            _storeName.Click += delegate
            {
                ConfirmRemoveStore();
            };
            _dragView = FindViewById<LinearLayout>(Resource.Id.dragView);
            _headerDragView = FindViewById<LinearLayout>(Resource.Id.headerDragView);
            _receiptPictureAdd = FindViewById<ImageView>(Resource.Id.add_picture);
            _receiptWebView = FindViewById<WebView>(Resource.Id.receipt_webView);

            _progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            _saveButtonWhite = FindViewById<ImageView>(Resource.Id.saveButtonWhite);
            _arrowBackWhite = FindViewById<ImageView>(Resource.Id.arrowBackWhite);
            _moreOptionsWhite = FindViewById<ImageView>(Resource.Id.moreOptionsWhite);
            _saveButtonBlack = FindViewById<ImageView>(Resource.Id.saveButtonBlack);
            _moreOptionsBlack = FindViewById<ImageView>(Resource.Id.moreOptionsBlack);
            _arrowBackBlack = FindViewById<ImageView>(Resource.Id.arrowBackBlack);
            // Both fields start as the same reference taken from the application object.
            _expenseReportIn = _expenseReport = Application.TheApplication.ExpenseReport;

            // new receipts is a Boolean on if it should be a new expense or if it should be a searchable expense receipt on an old expense
            // _receiptIdentifier works as a identifier for the selected receipt in the searchable list of receipts
            _newExpense = Intent.GetBooleanExtra("param_receipt_new", false);
            // Each flag defaults to false and each string to null when the extra is absent.
            _readOnly = Intent.GetBooleanExtra("param_readonly", false);
            _organizationId = Intent.GetStringExtra("param_organization_id");
            _disableOrganizationChange = Intent.GetBooleanExtra("param_disable_organization_change", false);
            _disableExpenseReportChange = Intent.GetBooleanExtra("param_disable_expensereport_change", false);

            _showCameraRequest = Intent.GetBooleanExtra("show_camera", false);
            _expenseTimeout = Intent.GetBooleanExtra("expense_timeout", false);
            _expenseRefund = Intent.GetBooleanExtra("expense_refund", false);
            _cardTransactionId = Intent.GetStringExtra("param_transaction_id");
            // _incomingCategoryId keeps the value passed in, while _categoryId may change later.
            _incomingCategoryId = _categoryId = Intent.GetStringExtra("param_category_id");

            // _newRecordReceived is read here before it is restored from savedInstanceState
            // further down. So on a fresh start this branch depends only on the field's current
            // value.
            if (!_newRecordReceived)
            {
                _expenseId = Intent.GetStringExtra("param_expense_record_id");
                // When an id is given but the record cannot be fetched, the activity ends with
                // Canceled and none of the setup below runs.
                if (!string.IsNullOrEmpty(_expenseId) && await Helpers.GetExpenseRecordAsync(SupportFragmentManager, this, _expenseId) == null)
                {
                    SetResult(Result.Canceled);
                    Finish();
                    return;
                }
            }
            else
            {
                // A record already delivered to this instance is reused: cached views are dropped
                // and its id becomes the expense id.
                _views.Clear();
                _expenseId = _record.Id;
            }

            _receiptId = Intent.GetStringExtra("param_receipt_id");

            _receiptIdentifier = Intent.GetIntExtra("param_receipt_id", -1);
            // The flag is true only for the receipt container type. When it is false or missing,
            // the expense-record type is used, which selects the receipt-verification content and
            // URL further down.
            var oldCustomFields = Intent.GetBooleanExtra("old_receipt_container_type", false);
            if (oldCustomFields)
            {
                _containerType = CustomFieldContainerType.RECEIPT;
            }
            else
            {
                _containerType = CustomFieldContainerType.EXPENSE_RECORD;
            }

            if (savedInstanceState != null)
            {
                // Restores the pending request code, the photo path, the dirty flag and the last
                // company used, so that a recreated activity can complete the interrupted action.
                _currentRequestCode = savedInstanceState.GetInt(CurrentRequestCodeKey);
                _handleAddAttachment = savedInstanceState.GetBoolean(CurrentHandleAttachmentKey);
                _newRecordReceived = savedInstanceState.GetBoolean(CurrentHandleNewExpenseRecordKey);
                _photoAbsolutePath = savedInstanceState.GetString(PhotoPathKey);
                _isDirty = savedInstanceState.GetBoolean(IsDirtyKey, false);
                // If the key is missing, the current field value is kept as the default.
                _latestRepCompanyUsed = savedInstanceState.GetString(LastRepCompanyUsedKey, _latestRepCompanyUsed);
            }

            // When the activity was recreated while a photo or image-pick request was pending,
            // PrepareExpense runs directly on the UI thread. In every other case it runs on a
            // background thread through PrepareExpenseAsync.
            if (_currentRequestCode == Application.Constants.REQUEST_TAKE_ATTACHMENT_PHOTO || _currentRequestCode == Application.Constants.REQUEST_TAKE_RECEIPT_PHOTO || _currentRequestCode == Application.Constants.REQUEST_SELECT_IMAGE || _currentRequestCode == Application.Constants.REQUEST_SELECT_ATTACHMENT_IMAGE)
            {
                PrepareExpense(savedInstanceState);
            }
            else
            {
                await PrepareExpenseAsync(savedInstanceState);
            }

            // The dialog is still showing, so only its text changes.
            _progressDlg.SetMessage(StringResourceAccessor.GetString("REFRESHING"));

            SetSupportActionBar(_toolBar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.Title = StringResourceAccessor.GetString("RECEIPT");

            _attachmentPreviewWebView = new WebViewWithSpinnerInDecoreView(this);
            _receiptPicRoot = FindViewById<FrameLayout>(Resource.Id.receipt_picture_root);

            // On any model whose lowercased name is not exactly "nexus 5x", the preference is
            // read. On that model the field keeps whatever value it already had.
            if (Build.Model.ToLower().CompareTo("nexus 5x") != 0)
            {
                _useOldPhotoActivity = ApplicationPreferencesFactory.Preferences(this).GetBoolean("UseOldPhotoActivity");
            }
                _app = ApplicationContext as Application;

            InitializePermissions();
            // A stored "denied" flag is cleared and saved again if the system would now show a
            // rationale for any required permission. That lets the request below run again.
            _askedForPermissionsDenied = ApplicationPreferencesFactory.Preferences(this).GetBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_ROA);
            if (_askedForPermissionsDenied)
            {
                for (int i = 0; i < _myPermissions.Length; i++)
                {
                    if (ShouldShowRequestPermissionRationale(_myPermissions[i]))
                    {
                        _askedForPermissionsDenied = false;
                        ApplicationPreferencesFactory.Preferences(this).PutBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_ROA, _askedForPermissionsDenied).Apply();
                    }
                }
            }

            bool requestingPermissions = false;
            // A permission request is made only when permissions are missing and the user has not
            // been recorded as denying them. requestingPermissions later stops the automatic
            // camera launch for new expenses.
            if (!_hasAllRequiredPermissions && !_askedForPermissionsDenied)
            {
                requestingPermissions = true;
                RequestPermissions(_myPermissions, 1);
            }

            _slidingPanel.SetBackgroundColor(Color.Gray);

            _receiptPictureAdd.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.icon_large_darkgray_receiptroll_270, 0, 0));
            _receiptWebView.SetWebViewClient(new HandleRedirectWebClient(_progressBar, OnPageFinished));
            _receiptWebView.Visibility = ViewStates.Gone;
            _receiptWebView.Settings.SetLayoutAlgorithm(WebSettings.LayoutAlgorithm.SingleColumn);
            // Sets the default text encoding the WebView uses for the receipt page.
            _receiptWebView.Settings.DefaultTextEncodingName = "ISO-8859-1";
            WebViewSettingsHelper.SetDefaultValuesForWebView(_receiptWebView);

            _saveButtonWhite.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.saveroll, 0, 0));
            // All the white icons start invisible and become visible only after the receipt is set
            // up. The save icon appears only when _isDirty is true.
            _saveButtonWhite.Visibility = ViewStates.Invisible;
            _saveButtonWhite.Click += delegate
            {
                DoSaveExpense();
            };
            _arrowBackWhite.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.backarrowdarkroll, 0, 0));
            _arrowBackWhite.Visibility = ViewStates.Invisible;
            _arrowBackWhite.Click += delegate
            {
                OnBackPressed();
            };
            _moreOptionsWhite.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ellipsisdarkroll, 0, 0));
            _moreOptionsWhite.Visibility = ViewStates.Invisible;
            _moreOptionsWhite.Click += delegate
            {
                SetupOptionsMenu(this, _moreOptionsWhite);
            };

            // In dark mode the black set uses the same light-on-dark drawables as the white set.
            _saveButtonBlack.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.saveroll : Resource.Drawable.saverollblack, 0, 0));
            _saveButtonBlack.Visibility = ViewStates.Invisible;
            _saveButtonBlack.Click += delegate
            {
                DoSaveExpense();
            };
            _moreOptionsBlack.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.ellipsisdarkroll : Resource.Drawable.ellipselightroll, 0, 0));
            _moreOptionsBlack.Visibility = ViewStates.Invisible;
            _moreOptionsBlack.Click += delegate
            {
                SetupOptionsMenu(this, _moreOptionsBlack);
            };
            _arrowBackBlack.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.backarrowdarkroll : Resource.Drawable.backarrowlightroll, 0, 0));
            // Gone rather than Invisible, so the back arrow takes no layout space while the panel
            // is not expanded.
            _arrowBackBlack.Visibility = ViewStates.Gone;
            _arrowBackBlack.Click += delegate
            {
                OnBackPressed();
            };

            InitAttachmentGridLayoutMeasurements();

            Content receiptPicContent = null;

            // List.Find returns the first entry of the matching attachment type, or null. If the
            // container or its content list is null, receiptPicContent stays null.
            if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
            {
                if (_record?.ReceiptVerification?.Content != null)
                {
                    receiptPicContent = _record.ReceiptVerification.Content.Find(c =>
                    {
                        return c.Type == Content.AttachmentType.RECEIPT_VERIFICATION;
                    });
                }
            }
            else if (_containerType == CustomFieldContainerType.RECEIPT)
            {
                if (_receipt?.Content != null)
                {
                    receiptPicContent = _receipt.Content.Find(c =>
                    {
                        return c.Type == Content.AttachmentType.RECEIPT;
                    });
                }
            }

            if (receiptPicContent != null)
            {
                try
                {
                    // Asks for category suggestions using the content's OCR result id. Any failure
                    // is ignored, and _suggestedCategories keeps its previous value.
                    var suggestedCategoriesResult = await CoreFacade.Instance.GetSuggestedCategories(receiptPicContent.OcrResultId, _organizationId);
                    if (suggestedCategoriesResult != null)
                    {
                        _suggestedCategories = suggestedCategoriesResult.ExpenseCategories;
                    }
                }
                catch
                {
                }
            }

            // A server render URL on either the record or the receipt takes priority. Only when
            // neither exists is the image content loaded as a local file. If a URL exists but no
            // content was found, nothing is displayed.
            if ((_record != null && _record.ReceiptVerification != null && !string.IsNullOrEmpty(_record.ReceiptVerification.ReceiptRenderUrl)) ||
                (_receipt != null && !string.IsNullOrEmpty(_receipt.ReceiptRenderUrl)))
            {
                if (receiptPicContent != null)
                {
                    DisplayReceiptContent(receiptPicContent);
                }
            }
            else if (receiptPicContent != null)
            {
                // Only on a fresh start with base64 Data present is the image written to disk.
                // After recreation, or when Data is empty, FileName is used directly as the local
                // path.
                if (savedInstanceState == null && !string.IsNullOrEmpty(receiptPicContent.Data))
                {
                    // if what we're downloading is a data url we need to write the content to 
                    // a file and change the reference in memory so that the file will be used
                    // instead when rendering the image in the webView
                    try
                    {
                        var filePath = ApplicationContext.FilesDir + "/SparaKvittotPictures";
                        // For example, a FileName of "r1.jpg" maps to FilesDir plus the fixed
                        // subfolder plus "/r1.jpg". Any existing file there is deleted and
                        // recreated, so it is overwritten.
                        var file = new Java.IO.File(string.Format("{0}/{1}", filePath, receiptPicContent.FileName));

                        // make sure directory exists
                        file.Mkdirs();

                        if (!file.Exists())
                        {
                            file.CreateNewFile();
                        }
                        else
                        {
                            file.Delete();
                            file.CreateNewFile();
                        }

                        var bytes = System.Convert.FromBase64String(receiptPicContent.Data);
                        var iStream = new Java.IO.FileOutputStream(file);
                        iStream.Write(bytes.ToArray());
                        iStream.Close();
                        iStream.Dispose();

                        // From here on, FileName holds the absolute path instead of the original
                        // name.
                        receiptPicContent.FileName = file.AbsolutePath;

                        // if the content type isn't provided set it manually to jpeg.
                        if (string.IsNullOrEmpty(receiptPicContent.ContentType))
                        {
                            receiptPicContent.ContentType = "image/jpg";
                            // Filling in a missing content type counts as a change, which makes
                            // the save icon visible below.
                            _isDirty = true;
                        }

                        _receiptWebView.LoadUrl("file://" + receiptPicContent.FileName);
                        _receiptWebView.Visibility = ViewStates.Visible;
                        // Data is cleared after writing, so the in-memory content refers only to
                        // the file.
                        receiptPicContent.Data = null;
                    }
                    catch (Exception e)
                    {
                        Utilities.WriteLine("Exception: {0}", e.Message);
                    }
                }
                else
                {
                    _receiptWebView.LoadUrl("file://" + receiptPicContent.FileName);
                    _receiptWebView.Visibility = ViewStates.Visible;
                }
                // This is set whenever matching content exists, which also keeps the add-picture
                // placeholder hidden.
                _receiptHasImage = true;
            }
            if (_isDirty)
            {
                _saveButtonWhite.Visibility = ViewStates.Visible;
            }
            _arrowBackWhite.Visibility = ViewStates.Visible;
            _moreOptionsWhite.Visibility = ViewStates.Visible;
            _slidingPanel.AnchorPoint = _anchorPoint;
            // With an image, the add placeholder is hidden and the progress bar is left to the
            // page-load client. Without one, the progress bar is hidden instead.
            if (_receiptHasImage) {
                _receiptPictureAdd.Visibility = ViewStates.Invisible;
            }
            else {
                _progressBar.Visibility = ViewStates.Invisible;
            }
            // These handlers are attached only when this instance did not receive a new record. A
            // tap adds a picture only while there is no image. A long press replaces it only when
            // an image exists.
            if (!_newRecordReceived)
            {
                _receiptPictureAdd.Click += delegate
                {
                    if (!_receiptHasImage)
                    {
                        PictureSelected(Content.AttachmentType.RECEIPT_VERIFICATION);
                    }
                };
                _receiptWebView.Click += delegate
                {
                    if (!_receiptHasImage)
                    {
                        PictureSelected(Content.AttachmentType.RECEIPT_VERIFICATION);
                    }
                };
                _receiptWebView.LongClick += delegate (object sender, View.LongClickEventArgs e)
                {
                    if (_receiptHasImage)
                    {
                        PictureSelected(Content.AttachmentType.RECEIPT_VERIFICATION);
                    }
                };
            }

            if (_record is not null) {
                var category = _record.GetExpenseCategory();
                if (category != null)
                {
                    if (category.IconUrl != null)
                    {
                    }
                }
                else
                {
                    var organization = CoreFacade.Instance.GetOrganization(_record.OrganizationId);
                    if (organization is not null) {
                        if (organization.UsesExpenseCategories) {
                        }
                    }
                }
            }

            // e.P2 is the new panel state. Collapsed resets the WebView height to -1 (match
            // parent) and hides the keyboard. Expanded shows the black icons. Anchored shows the
            // white icons and recomputes the receipt height. The save icon is shown in each case
            // only when _isDirty is true.
            _slidingPanel.PanelStateChanged += (s, e) =>
            {
                if (e.P2 == SlidingUpPanelLayout.PanelState.Collapsed)
                {
                    Utilities.WriteLine("Slide Collapsed");
                    _storeName.SetMaxEms(10);
                    Helpers.HideSoftKeyboard(this);
                    _receiptWebView.LayoutParameters.Height = -1;
                    _receiptWebView.RequestLayout();
                }
                else if (e.P2 == SlidingUpPanelLayout.PanelState.Expanded)
                {
                    Utilities.WriteLine("Slide Expanded");
                    if (_isDirty)
                    {
                        _saveButtonBlack.Visibility = ViewStates.Visible;
                    }
                    _storeName.SetMaxEms(7);
                    _moreOptionsBlack.Visibility = ViewStates.Visible;
                    _arrowBackBlack.Visibility = ViewStates.Visible;
                }
                else if (e.P2 == SlidingUpPanelLayout.PanelState.Anchored)
                {
                    Utilities.WriteLine("Slide Anchored");
                    if (_isDirty)
                    {
                        _saveButtonWhite.Visibility = ViewStates.Visible;
                    }
                    _storeName.SetMaxEms(10);
                    _moreOptionsWhite.Visibility = ViewStates.Visible;
                    _arrowBackWhite.Visibility = ViewStates.Visible;
                    UpdateReceiptViewHeight();
                }
            };

            // While the panel is being dragged, every visible toolbar icon is hidden. The
            // state-changed handler shows the right set again when the panel settles.
            _slidingPanel.PanelSlide += delegate (object sender, SlidingUpPanelLayout.PanelSlideEventArgs e)
            {
                if (_saveButtonBlack.Visibility == ViewStates.Visible)
                {
                    _saveButtonBlack.Visibility = ViewStates.Invisible;
                }
                if (_moreOptionsBlack.Visibility == ViewStates.Visible)
                {
                    _moreOptionsBlack.Visibility = ViewStates.Invisible;
                }
                if (_saveButtonWhite.Visibility == ViewStates.Visible)
                {
                    _saveButtonWhite.Visibility = ViewStates.Invisible;
                }
                if (_moreOptionsWhite.Visibility == ViewStates.Visible)
                {
                    _moreOptionsWhite.Visibility = ViewStates.Invisible;
                }
                if (_arrowBackWhite.Visibility == ViewStates.Visible)
                {
                    _arrowBackWhite.Visibility = ViewStates.Invisible;
                }
                if (_arrowBackBlack.Visibility == ViewStates.Visible)
                {
                    _arrowBackBlack.Visibility = ViewStates.Gone;
                }
                // e.P1 is the slide offset. For example, with an anchor of 0.5 and an offset of
                // 0.3, the height is reset to -1 once. The height check stops a layout request on
                // every slide event after that.
                if (e.P1 < _anchorPoint && _receiptWebView.LayoutParameters.Height != -1)
                {
                    _receiptWebView.LayoutParameters.Height = -1;
                    _receiptWebView.RequestLayout();
                }
            };

            // Custom representation types are used only when the category enables them and lists
            // at least one. Otherwise the four fixed localized labels are used.
            if (_category != null && _category.UseCustomRepresentationTypes == true &&
                   _category.CustomRepresentationTypes != null && _category.CustomRepresentationTypes.Count > 0)
            {
                SetupCustomRepresentations(_category);
            }
            else
            {
                _representation_types = new string[] { StringResourceAccessor.GetString("LUNCH"), StringResourceAccessor.GetString("DINNER"), StringResourceAccessor.GetString("REFRESHMENTS"), StringResourceAccessor.GetString("OTHER") };
            }

            InitUI();

            // without this the dialog wont be dismisssed after we call StartPhotoActivity
            _progressDlg.Dismiss();
            // The same dialog object is reused, so the next Show displays the uploading text.
            _progressDlg.SetMessage(StringResourceAccessor.GetString("MSG_UPLOADING_DATA"));

            // Only the first matching case runs. show_camera opens the photo screen after a 700 ms
            // delay posted on the picture root. A refund or timeout asks whether to delete the
            // expense.
            if (_showCameraRequest)
            {
                _receiptPicRoot.PostDelayed(() => StartPhotoActivity(Content.AttachmentType.RECEIPT_VERIFICATION), 700);
            }
            else if (_expenseRefund)
            {
                new DialogHelper(SupportFragmentManager, this).AskForConfirmation(
                    StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("TRANSACTION_REFUND_MSG") + " " + StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_RECORD"),
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
                    {
                        switch (result.Result)
                        {
                            case DialogHelper.DialogResult.OK:
                                // Only OK deletes the expense. Any other result leaves it
                                // unchanged.
                                DeleteExpense();
                                break;
                            default:
                                break;
                        }
                    }
                );
            }
            else if (_expenseTimeout)
            {
                new DialogHelper(SupportFragmentManager, this).AskForConfirmation(
                    StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("TRANSACTION_NOT_BOOKED") + " " + StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_RECORD"),
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
                    {
                        switch (result.Result)
                        {
                            case DialogHelper.DialogResult.OK:
                                DeleteExpense();
                                break;
                            default:
                                break;
                        }
                    }
                );
            }
            else if (_newExpense && savedInstanceState == null && !requestingPermissions && !_newRecordReceived)
            {
                bool directImageCapture = ApplicationPreferencesFactory.Preferences(this).GetBoolean("ShowCameraOnNewExpense");
                // When the ShowCameraOnNewExpense preference is false and the container is not the
                // receipt type, the photo activity opens directly. Otherwise the picture-source
                // selection runs.
                if (!directImageCapture && _containerType != CustomFieldContainerType.RECEIPT)
                {
                    StartPhotoActivity(Content.AttachmentType.RECEIPT_VERIFICATION);
                }
                else
                {
                    PictureSelected(Content.AttachmentType.RECEIPT_VERIFICATION);
                }
            }

            // Reset at the end, so a later creation of this instance loads the record from the
            // intent id again.
            _newRecordReceived = false;
        }

        /// <summary>
        /// Runs when the store icon or store name is tapped. On OK it clears the store name and
        /// marks the expense as changed. Any other result does nothing.
        /// </summary>
        protected void ConfirmRemoveStore()
        {
            new DialogHelper(this).AskForConfirmation(
                    StringResourceAccessor.GetString("CONFIRM"), StringResourceAccessor.GetString("CONFIRM_REMOVE_STORE"),
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
                    {
                        switch (result.Result)
                        {
                            case DialogHelper.DialogResult.OK:
                                ClearStoreName();
                                SetDirty();
                                break;

                            default:
                                break;
                        }
                    });
        }

        /// <summary>
        /// Displays a receipt in the receipt view.
        /// </summary>
        protected void DisplayReceiptContent(Content content)
        {
            // A null content is ignored, which leaves the view and _receiptHasImage unchanged.
            if (content == null)
            {
                return;
            }
            var query = "format={0}";
            // Only PDFs get a query, "format=pdf_as_html"; every other type gets an empty query. A
            // URL without "?" therefore ends in a bare "?", while one containing "?" gets "&"
            // appended.
            if (content.ContentType == "application/pdf")
            {
                query = string.Format(query, "pdf_as_html");
            }
            else
            {
                query = "";
            }
            string url = "";
            string addTrail = "";
            // The expense-record path reads the record's render URL with no null check, so it
            // requires that URL to be set. For example, a render URL ending in "?id=5" with PDF
            // content becomes "...?id=5&format=pdf_as_html".
            if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
            {
                addTrail = _record.ReceiptVerification.ReceiptRenderUrl.Contains("?") ? "&" : "?";
                url = _record.ReceiptVerification.ReceiptRenderUrl + addTrail + query;
            }
            else
            {
                // For a receipt that was not created by the customer and has a web receipt URL,
                // that URL is used. Otherwise the receipt's own render URL is used.
                if (!_receipt.IsCustomerCreated && !string.IsNullOrEmpty(content.WebReceiptUrl))
                {
                    addTrail = content.WebReceiptUrl.Contains("?") ? "&" : "?";
                    url = content.WebReceiptUrl + addTrail + query;
                }
                else
                {
                    addTrail = _receipt.ReceiptRenderUrl.Contains("?") ? "&" : "?";
                    url = _receipt.ReceiptRenderUrl + addTrail + query;
                }
            }

            // The WebView field is passed by reference to the helper, which loads the URL with
            // authentication added.
            WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _receiptWebView, url, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, true);
            _receiptWebView.Visibility = ViewStates.Visible;
            _receiptHasImage = true;
            // Marks the receipt as shown, so taps stop offering to add a picture and a long press
            // offers to replace it.
            _receiptPictureAdd.Visibility = ViewStates.Invisible;
        }

        /// <summary>
        /// Runs PrepareExpense on a thread-pool thread and completes with 1 when it returns. If
        /// PrepareExpense throws, the exception surfaces at the awaited Task.Run before the result
        /// is read.
        /// </summary>
        protected async Task<int> PrepareExpenseAsync(Bundle savedInstanceState)
        {
            var tcs = new TaskCompletionSource<int>();
            await Task.Run(() =>
            {
                PrepareExpense(savedInstanceState);
                tcs.SetResult(1);
            });
            return await tcs.Task;
        }
    }
}

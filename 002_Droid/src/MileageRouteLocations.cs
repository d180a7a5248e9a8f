/*
 * Builds an editable list of trip locations (an origin row, any number of via rows and a
 * destination row) plus a round-trip checkbox, and hands them back to the calling screen as result
 * extras when the user saves. OnCreate fills the rows from the caller's waypoint list: the first
 * entry goes to the origin, the last to the destination, and those in between become via rows.
 * AddLocation creates each row, gives it an integer id (1 for origin, 2 for destination, 3 and up
 * for via rows, which are also recorded in _wayPointsIndexs) and attaches an autocomplete adapter
 * fed by CoreFacade place predictions. OnTouch handles taps on each row's trailing cross icon, and
 * OnOptionsItemSelected finds the rows again by those ids to build the result Intent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics.Drawables;
using com.torrolix.mobile.core;
using Android.Content.PM;
using Android.Text;
using Android.Locations;
using Android.Graphics;
using Android.Animation;
using Android.Content.Res;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Views.InputMethods;
using Android.Webkit;
using Java.Lang;
using Android.Support.V4.Content;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core.BL;
using Object = Java.Lang.Object;
using String = Java.Lang.String;
using Exception = System.Exception;

namespace com.torrolix.mobile.droid
{
    [Activity(Label = "",
              Theme = "@style/SparaKvittot.Theme7.Back",
              Icon = "@drawable/icon",
              ScreenOrientation = ScreenOrientation.SensorPortrait)]
    public class MileageRouteLocations : BaseAppcompatActivity, AdapterView.IOnItemClickListener, View.IOnTouchListener
    {
        protected LinearLayout _root;
        protected TextInputLayout _tilStart;
        protected int _viewEndIndex;
        protected View _startView;
        protected View _destinationView;
        /// <summary>
        /// Next id to hand out for a via row. It starts at 3 because ids 1 and 2 are reserved for
        /// origin and destination, and it is only ever incremented, so a removed via row's id is
        /// never reused.
        /// </summary>
        protected int _wayPointsIdx = 3;
        /// <summary>
        /// Ids of the via rows currently on screen, in the order they were added. Save walks this
        /// list to collect via points, and removing a row takes its id out so save skips it.
        /// </summary>
        protected List<int> _wayPointsIndexs = new List<int>();
        protected bool _roundTrip;
        protected CheckBox _roundTripCheckbox;
        /// <summary>
        /// Session token sent with every prediction request from any row. OnItemClick replaces it
        /// after a suggestion is picked, so the next typing starts a new session.
        /// </summary>
        protected string _autoCompleteSessionToken = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Waypoints passed in by the caller. A missing extra becomes an empty list, so later Count
        /// checks and indexing never see null.
        /// </summary>
        protected IList<string> _incomingWayPoints;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_mileage_route_locations);
            _incomingWayPoints = Intent.GetStringArrayListExtra("param_mileage_location_waypoints") ?? new List<string>();

            string organizationId = Intent.GetStringExtra("param_organization_id");
            _organization = CoreFacade.Instance.GetOrganization(organizationId);

            // Re-applies the back theme when the organization has its own accent color that
            // differs from the base accent. The comparison drops the first three characters of the
            // resource string and the first character of the organization color. The theme is also
            // re-applied on API levels below 21.
            if (!string.IsNullOrEmpty(_organization.AccentColor) && (Resources.GetString(Resource.Color.colorAccentBase).Substring(3) != _organization.AccentColor.Substring(1) || (int)Build.VERSION.SdkInt < 21))
            {
                SetTheme(Resource.Style.SparaKvittot_Theme7_Back);
            }

            string startLocation = "";
            string endLocation = "";
            // Origin and destination are prefilled only when at least two entries arrive. A single
            // entry is ignored here and both fields stay empty.
            if (_incomingWayPoints != null && _incomingWayPoints.Count > 1)
            {
                startLocation = _incomingWayPoints[0];
                endLocation = _incomingWayPoints[_incomingWayPoints.Count - 1];
            }

            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.Title = StringResourceAccessor.GetString("TRAVEL_INFORMATION");

            _root = FindViewById<LinearLayout>(Resource.Id.lytLocationRoot);
            _root.ShowDividers = ShowDividers.Middle;
            _root.SetDividerDrawable(Resources.GetDrawable(Resource.Drawable.divider_horizontal_grey));

            // The origin row is inserted at child index 0, so it is always the first row in the
            // list.
            AddLocation(1, 0, startLocation);

            // This row holds the small add button, aligned to the right. It is appended right
            // after the origin row, and every via row is later inserted above it.
            RelativeLayout relativeLayout = new RelativeLayout(this);

            var fab = new Android.Support.Design.Widget.FloatingActionButton(this);
            fab.Size = 1;
            fab.Elevation = 0;
            fab.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_add_circle_black_48dp));
            Helpers.SetupBranding(fab, _organization);

            var fabParams = new RelativeLayout.LayoutParams((int)ScreenMetrics.DpToPixels(25, this), (int)ScreenMetrics.DpToPixels(25, this));
            fabParams.AddRule(LayoutRules.AlignParentRight); // RelativeLayout
            fabParams.SetMargins(0, 0, (int)ScreenMetrics.DpToPixels(12, this), (int)ScreenMetrics.DpToPixels(5, this));
            relativeLayout.AddView(fab, fabParams);

            fab.CustomSize = (int)ScreenMetrics.DpToPixels(25, this);

            _root.AddView(relativeLayout, _root.ChildCount);

            var idxName = 1;
            // Each click inserts an empty via row at ChildCount - 3, just above the add-button
            // row, because the add-button row, destination and checkbox are then the last three
            // children. For example, with origin, one via, add button, destination and checkbox
            // there are 5 children, so the new row goes to index 2: after the existing via row and
            // before the add button.
            fab.Click += (sender, e) =>
            {
                var value = idxName < _incomingWayPoints.Count ? _incomingWayPoints[idxName] : null;
                idxName++;
                AddLocation(_wayPointsIdx++, _root.ChildCount - 3, "");
            };

            // add middle way-points.
            if (_incomingWayPoints.Count > 2)
            {
                // Middle entries become via rows with ids 3, 4 and so on. Each is inserted at
                // ChildCount - 1, which at this point is just above the add-button row, so they
                // keep their incoming order. For example, [A, B, C, D] gives B id 3 and C id 4,
                // both between origin A and the add button.
                for (int i = 1; i < _incomingWayPoints.Count - 1; i++)
                {
                    AddLocation(_wayPointsIdx++, _root.ChildCount - 1, _incomingWayPoints[i]);
                }
            }

            // The destination is appended after the add-button row, which puts the add button
            // between the via rows and the destination.
            AddLocation(2, _root.ChildCount, endLocation);

            _roundTripCheckbox = new CheckBox(this);
            var roundTripCheckboxParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            roundTripCheckboxParams.SetMargins((int)ScreenMetrics.DpToPixels(7, this), (int)ScreenMetrics.DpToPixels(5, this), 0, (int)ScreenMetrics.DpToPixels(5, this));
            _roundTripCheckbox.LayoutParameters = roundTripCheckboxParams;
            _roundTripCheckbox.SetLines(1);
            _roundTripCheckbox.Enabled = true;
            _roundTripCheckbox.Text = StringResourceAccessor.GetString("TRAVEL_ROUNDTRIP");
            // The initial state comes from the caller, defaulting to unchecked. The box is only
            // read when the user saves.
            _roundTripCheckbox.Checked = Intent.GetBooleanExtra("param_mileage_location_roundtrip", false);
            _roundTripCheckbox.Click += (sender, e) =>
            {
                // not saved until user hits "save"
            };
            _root.AddView(_roundTripCheckbox);
        }

        /// <summary>
        /// Inflates one location row, inserts it into _root at viewIndex and sets its hint, clear
        /// icon, touch handling and autocomplete. idx becomes the id of both the row and its
        /// TextInputLayout. The row's Tag points to the TextInputLayout and the layout's Tag points
        /// back to the row, so save and OnTouch can reach either from the other.
        /// </summary>
        private void AddLocation(int idx, int viewIndex, string name)
        {
            var locView = LayoutInflater.Inflate(Resource.Layout.autocomplete_location_element, null);
            locView.Id = idx;
            // Only via rows (ids above 2) are tracked, because origin and destination are always
            // looked up by their fixed ids 1 and 2.
            if (idx > 2)
            {
                _wayPointsIndexs.Add(idx);
            }

            _root.AddView(locView, viewIndex);

            TextInputLayout til = locView.FindViewById<TextInputLayout>(Resource.Id.tilLocation);
            til.Id = idx;

            // Only the origin row, the first one in the list, gets extra top padding.
            if (idx == 1)
            {
                til.SetPadding(0, (int)ScreenMetrics.DpToPixels(5, this), 0, 0);
            }

            til.EditText.Text = name;
            locView.Tag = til;
            til.EditText.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapSentences;
            til.EditText.SetSingleLine(true);

            switch (idx)
            {
                case 1:
                    til.Hint = StringResourceAccessor.GetString("TRAVEL_ORIGIN");
                    break;
                case 2:
                    til.Hint = StringResourceAccessor.GetString("TRAVEL_DESTINATION");
                    break;
                default:
                    til.Hint = StringResourceAccessor.GetString("TRAVEL_VIA");
                    break;
            }

            // The cross drawable is placed at the end of the text field. OnTouch later uses its
            // bounds width to decide whether a tap landed on it.
            Drawable crossImg = Resources.GetDrawable(Resource.Drawable.cross);
            crossImg.SetBounds(0, 0, (int)ScreenMetrics.DpToPixels(20, this), (int)ScreenMetrics.DpToPixels(20, this));
            til.EditText.SetCompoundDrawables(null, null, crossImg, null);
            til.EditText.SetOnTouchListener(this);

            til.Tag = locView;

            Helpers.SetupBranding(til, _organization, this);

            AutoCompleteTextView locationEditText = locView.FindViewById<AutoCompleteTextView>(Resource.Id.etOrigin);
            locationEditText.Threshold = 0;
            locationEditText.OnItemClickListener = this;
            // OnTouch relies on this Tag being the row's TextInputLayout when the touched view is
            // an AutoCompleteTextView.
            locationEditText.Tag = til;

            // The search callback requests predictions with the shared session token and turns
            // each one into a SearchItem. The item's Tag keeps the prediction so
            // SetupPredictionView can choose its icon. A null response gives an empty list, and
            // any exception is logged and also gives an empty list, so a failed lookup just shows
            // no suggestions.
            locationEditText.Adapter = new SearchViewAdapter(this, async (string query, Java.Lang.Object tag) =>
            {
                try
                {
                    AutoCompletePredictions predictions = await CoreFacade.Instance.GetAutoCompletePredictions(query, _autoCompleteSessionToken);

                    List<SearchItem> searchItems = new List<SearchItem>();

                    if (predictions != null)
                    {
                        foreach (AutoCompletePrediction prediction in predictions.Predictions)
                        {
                            SearchItem searchItem = new SearchItem();

                            searchItem.Value = prediction.Description;
                            searchItem.Id = prediction.Id;
                            searchItem.Tag = prediction;
                            searchItems.Add(searchItem);
                        }
                    }
                    return searchItems;
                }
                catch (Exception ex)
                {
                    Utilities.WriteLine("OnSearch exception: {0}", ex.Message);
                }
                return new List<SearchItem>();
            }, locView.Tag, false, locationEditText, Resource.Layout.autocomplete_prediction, SetupPredictionView);
        }

        /// <summary>
        /// Chooses the suggestion icon from the prediction Type: a train icon for transit or train
        /// stations, a subway icon for subway stations, a filled pin for street addresses and a
        /// white pin for anything else. It returns true even when the tag is not a prediction.
        /// </summary>
        bool SetupPredictionView(View v, object tag)
        {
            AutoCompletePrediction prediction = tag as AutoCompletePrediction;
            if (prediction != null)
            {
                ImageView icon = v.FindViewById<ImageView>(Resource.Id.ivIcon);
                if (prediction.Type == "transit_station" || prediction.Type == "train_station")
                {
                    icon.SetImageResource(Resource.Drawable.ic_train_black_36dp);
                }
                else if (prediction.Type == "subway_station")
                {
                    icon.SetImageResource(Resource.Drawable.ic_subway_black_36dp);
                }
                else if (prediction.Type == "street_address")
                {
                    icon.SetImageResource(Resource.Drawable.ic_location_on_black_36dp);
                }
                else
                {
                    icon.SetImageResource(Resource.Drawable.ic_location_on_white_36dp);
                }
            }

            return true;
        }

        /// <summary>
        /// Only renews the autocomplete session token and logs the chosen value. It does not itself
        /// write anything into the row.
        /// </summary>
        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            SearchItem searchItem = parent.GetItemAtPosition(position) as SearchItem;

            _autoCompleteSessionToken = Guid.NewGuid().ToString("N");

            Utilities.WriteLine("Selected: {0}", searchItem.Value);
        }

        /// <summary>
        /// Acts only when a touch on an autocomplete field ends (Up) at a RawX within the cross
        /// icon's width of the field's right edge. It returns true to consume such touches and
        /// false for every other touch, so normal typing and selection still work.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            if (v is AutoCompleteTextView)
            {
                TextInputLayout til = v.Tag as TextInputLayout;

                if (e.RawX >= (til.EditText.Right - til.EditText.GetCompoundDrawables()[2].Bounds.Width()))
                {
                    if (e.Action == MotionEventActions.Up)
                    {
                        // Origin and destination cannot be removed, so tapping the cross just
                        // empties them. Long-click is turned off during the clear and turned back
                        // on 300 ms later.
                        if (til.Id == 1 || til.Id == 2)
                        {
                            til.EditText.LongClickable = false;
                            til.EditText.Text = null;
                            til.PostDelayed(
                                    () => { til.EditText.LongClickable = true; }, 300);
                            return true;
                        }

                        // Via rows get a choice instead: option 0 empties the field the same way,
                        // and option 1 removes the whole row.
                        string[] options = new string[2];
                        options[0] = StringResourceAccessor.GetString("CLEAN_FIELD");
                        options[1] = StringResourceAccessor.GetString("REMOVE_LINE");

                        DialogHelper dialogHelper = new DialogHelper(SupportFragmentManager, this, null);

                        dialogHelper.AskForOption(StringResourceAccessor.GetString("SELECT"), options, 0, result =>
                        {
                            if (result.Result == DialogHelper.DialogResult.OK)
                            {
                                if (result.Selected == 0)
                                {
                                    til.EditText.LongClickable = false;
                                    til.EditText.Text = "";
                                    til.PostDelayed(
                                            () => { til.EditText.LongClickable = true; }, 300);
                                }
                                else if (result.Selected == 1)
                                {
                                    View myView = til.Tag as View;
                                    // Removing a row drops its id from _wayPointsIndexs so save
                                    // ignores it. It also removes every incoming waypoint equal to
                                    // the row's text, scanning backwards so RemoveAt does not
                                    // shift entries not yet visited, and finally detaches the row
                                    // from _root.
                                    _wayPointsIndexs.Remove(myView.Id);

                                    for (int i = _incomingWayPoints.Count - 1; i >= 0; i--)
                                    {
                                        var value = _incomingWayPoints[i];
                                        var name = til.EditText.Text;
                                        if (_incomingWayPoints[i] == til.EditText.Text)
                                        {
                                            _incomingWayPoints.RemoveAt(i);
                                        }
                                    }
                                    _root.RemoveView(myView);
                                }
                            }
                        }, true);
                        return true;
                    }
                }
            }
            return false;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater menuInflater = new MenuInflater(this);
            menuInflater.Inflate(Resource.Menu.action_save_menu, menu);
            IMenuItem item = menu.FindItem(Resource.Id.action_save);
            item.SetTitle(StringResourceAccessor.GetString("SAVE"));

            item.SetVisible(true);

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Save reads the origin and destination through ids 1 and 2 and their row Tags. Via rows
        /// are collected in _wayPointsIndexs order, skipping rows with empty text. The waypoint
        /// extra is added only when at least one via point is non-empty. The round-trip state is
        /// always included, then the activity finishes with Result.Ok.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.action_save)
            {
                var wayPoints = new List<string>();
                TextInputLayout tilStart = _root.FindViewById(1).Tag as TextInputLayout;
                TextInputLayout tilEnd = _root.FindViewById(2).Tag as TextInputLayout;

                for (int i = 0; i < _wayPointsIndexs.Count; i++)
                {
                    TextInputLayout tilHint = _root.FindViewById(_wayPointsIndexs[i]).Tag as TextInputLayout;
                    // A row whose Tag is not a TextInputLayout, or whose text is empty,
                    // contributes no waypoint.
                    if (tilHint == null || tilHint.EditText.Text.Length == 0)
                    {
                        continue;
                    }

                    wayPoints.Add(tilHint.EditText.Text);
                }

                Intent resultIntent = new Intent();
                resultIntent.PutExtra("param_mileage_location_start", tilStart.EditText.Text);
                resultIntent.PutExtra("param_mileage_location_end", tilEnd.EditText.Text);
                resultIntent.PutExtra("param_mileage_location_roundtrip", _roundTripCheckbox.Checked);

                if (wayPoints.Count > 0)
                {
                    resultIntent.PutStringArrayListExtra("param_mileage_location_waypoints", wayPoints);
                }

                SetResult(Result.Ok, resultIntent);

                Finish();
            }
            else if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}

/*
 * Renders TagListItem rows for a list as either a group header (TagGroup set, Tag null) or a tag
 * row. A tag row shows the tag's name, receipt count, an edit icon, a sync-state icon and, in view
 * contexts 1–4, a radio button. The radio button shows whether the tag is on every selected
 * receipt or only some. The selection sets and the occurrence table come from the caller and are
 * only read here. Clicks go to the caller's listener, which finds the row through the TagListItem
 * stored in each view's Tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Java.Lang;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;

using Color = Android.Graphics.Color;
using Object = Java.Lang.Object;

namespace com.torrolix.mobile.droid {
	public class TagListAdapter : BaseAdapter<TagListItem> , View.IOnLongClickListener {
		protected IList<TagListItem> _items;
		protected Activity _context;
		protected const int DESCRIPTION_MAX_LENGTH = 100;
		protected HashSet<int> _selectedRows;
		protected HashSet<string> _selectedTags;
		protected int _default_image_resid = Resource.Drawable.side_menu_category;
		protected Color _my_color;
		protected View.IOnClickListener _listener;
		/// <summary>
		/// This table is keyed by tag Id and holds TagListActivity.TagOccurrences values, whose
		/// Occurrences are compared with _noReceiptsSelected.
		/// </summary>
		protected Hashtable _tag_occurrences;
		protected int _noReceiptsSelected;
		/// <summary>
		/// Context 0 uses the editable item layout, while contexts 1–4 add the radio selection.
		/// </summary>
		protected int _view_context = -1;
		protected bool _allowNameChange = true;

		public TagListAdapter(IList<TagListItem> tags, Activity context, View.IOnClickListener listener, HashSet<int> selectedRows, HashSet<string> selectedTags, int view_context, Hashtable tag_occurrences, int noReceiptsSelected, bool allowNameChange = true) {
			_noReceiptsSelected = noReceiptsSelected;
			_items = tags;
			_context = context;
			_selectedRows = selectedRows;
			_selectedTags = selectedTags;
			_listener = listener;
			_view_context = view_context;
			_tag_occurrences = tag_occurrences;
			_my_color = (_context.ApplicationContext as Application).ApplicationColor;
			_allowNameChange = allowNameChange;
		}

		public IList<TagListItem> Tags {
			get {
				return _items;
			}
			set {
				_items = value;
			}
		}

		/// <summary>
		/// The row position itself serves as the item id.
		/// </summary>
		public override long GetItemId(int position) {
			return position;
		}

		public override View GetView(int position, View convertView, ViewGroup parent) {
			var item = _items [ position ];
			var isGroup = item.TagGroup != null && item.Tag == null;

			View view = convertView;

			// A recycled view is reused only when its Id equals the layout resource this row
			// expects; otherwise a fresh view is inflated.
			if (convertView == null) { // No view to re-use, create new
				if (_view_context == 0) {
					view = _context.LayoutInflater.Inflate(isGroup ? Resource.Layout.tag_inverted_list_group_view : Resource.Layout.tag_edit_list_item_view, null);
				} else {
					view = _context.LayoutInflater.Inflate(isGroup ? Resource.Layout.tag_inverted_list_group_view : Resource.Layout.tag_list_item_view, null);
				}
			} else if (isGroup) {
				if (convertView.Id != Resource.Layout.tag_inverted_list_group_view) {
					view = _context.LayoutInflater.Inflate(Resource.Layout.tag_inverted_list_group_view, null);
				}
			}
			else if (_view_context == 0 && convertView.Id != Resource.Layout.tag_edit_list_item_view) {
				view = _context.LayoutInflater.Inflate(Resource.Layout.tag_edit_list_item_view, null);
			}
			else if (_view_context != 0 && convertView.Id != Resource.Layout.tag_list_item_view) {
				view = _context.LayoutInflater.Inflate(Resource.Layout.tag_list_item_view, null);
			}

			// Position and item are stored so the click listener can tell which row was hit.
			item.Position = position;
			view.Tag = item;

			if (!isGroup) {
				// Rows in _selectedRows are drawn light gray; any other row is reset to
				// transparent, since views are recycled.
				if (_selectedRows.Contains(position)) {
					view.SetBackgroundColor(Color.LightGray);
				} else {
					view.SetBackgroundColor(Color.Transparent);
				}
				view.FindViewById<TextView>(Resource.Id.name).SetText(item.Tag.Name, TextView.BufferType.Normal);

				var receiptCountView = view.FindViewById<TextView>(Resource.Id.receiptCount);
				var receiptCountString = $"{item.Tag.ReceiptCount} {StringResourceAccessor.GetString("RECEIPTS")}";
				receiptCountView.SetText(receiptCountString, TextView.BufferType.Normal);

				var editIcon = view.FindViewById<ImageView>(Resource.Id.editIcon);
				if (_allowNameChange) {
					editIcon.SetOnClickListener(_listener);
					editIcon.Tag = item;
				}
				else {
					editIcon.Visibility = ViewStates.Gone;
				}

				editIcon = view.FindViewById<ImageView>(Resource.Id.dirty_image);
				if (!item.Tag.IsChanged) {
					editIcon.Visibility = ViewStates.Invisible;
				} else {
					editIcon.Visibility = ViewStates.Visible;
					// A negative Identifier or a locked upload shows the locked icon (the dark
					// variant in dark mode); any other change shows the changed icon.
					if (item.Tag.Identifier < 0 || CoreFacade.Instance.IsLocked(item.Tag.Identifier, UploadType.Tags)) {
						editIcon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.sync_locked_dark : Resource.Drawable.sync_locked, 0, 0));
					} else {
						editIcon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.sync_changed, 0, 0));
					}
				}

				if (_view_context == 1
					|| _view_context == 2
					|| _view_context == 3
					|| _view_context == 4) {
					var btn = view.FindViewById<RadioButton>(Resource.Id.tagCheck);
					btn.Tag = item;
					btn.SetOnClickListener(_listener);
					// If Occurrences equals the number of selected receipts, the full drawable is
					// used (3 of 3); otherwise grey (2 of 3). Without a table entry the default
					// drawable stays.
					if (_selectedTags.Contains(item.Tag.Id)) {
						btn.Checked = true;
						if (_tag_occurrences.ContainsKey(item.Tag.Id)) {
							if ((_tag_occurrences[item.Tag.Id] as TagListActivity.TagOccurrences).Occurrences == _noReceiptsSelected) {
								btn.SetButtonDrawable(Resource.Drawable.radio_on_multi);
							} else {
								btn.SetButtonDrawable(Resource.Drawable.radio_on_multi_grey);
							}
						}
					} else {
						btn.SetButtonDrawable(null);
						btn.Checked = false;
					}
				}

			} else {
				// Group headers consume long-clicks, since OnLongClick always returns true.
				view.SetOnLongClickListener(this);
				var textview = view.FindViewById<TextView>(Resource.Id.name);
				if (item.TagGroup.IsDefault) {
					// The default group is labelled with the PRIVATE string, upper-cased in the
					// current culture.
					textview.SetText(StringResourceAccessor.GetString("PRIVATE").ToUpper(CultureInfo.CurrentCulture), TextView.BufferType.Normal);
				} else {
					textview.SetText(item.TagGroup.Name.ToUpper(CultureInfo.CurrentCulture), TextView.BufferType.Normal);
				}
			}

			return view;
		}

		public bool OnLongClick(View v) {
			return true;
		}

		public override int Count {
			get {
				return _items.Count();
			}
		}

		public override TagListItem this [ int index ] {
			get {
				return _items [ index ];
			}
		}
	}
}

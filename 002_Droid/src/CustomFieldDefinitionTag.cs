/*
 * Carries a CustomFieldDefinition together with the views and search results tied to that field,
 * as one Java-visible object. Every property is a plain field-backed get/set with no checks, so
 * null is a valid value for each and callers must test before use.
 */
using Android.Runtime;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Java.Lang;
using System;
using System.Collections.Generic;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Deriving from Java.Lang.Object lets instances be attached to Android views, for example as a
	/// tag.
	/// </summary>
	public class CustomFieldDefinitionTag : Java.Lang.Object
	{
		private CustomFieldDefinition _definition;
		public CustomFieldDefinition CustomFieldDefinition
		{
			get
			{
				return _definition;
			}
			set
			{
				_definition = value;
			}
		}
		/// <summary>
		/// Starts as true, so a newly created tag is marked for saving until someone clears it.
		/// </summary>
		private bool _doSave = true;
		public bool DoSave
		{
			get
			{
				return _doSave;
			}
			set {
				_doSave = value;
			}
		}
		private Android.Views.View _subView;
		public Android.Views.View SubView
		{
			get
			{
				return _subView;
			}
			set
			{
				_subView = value;
			}
		}
		private Android.Views.View _rootView;
		public Android.Views.View RootView
		{
			get
			{
				return _rootView;
			}
			set
			{
				_rootView = value;
			}
		}
		private Android.Widget.ProgressBar _progressBar;
		public Android.Widget.ProgressBar ProgressBar
		{
			get
			{
				return _progressBar;
			}
			set
			{
				_progressBar = value;
			}
		}
		private List<SearchItem> _searchItems;
		public List<SearchItem> SearchItems
		{
			get
			{
				return _searchItems;
			}
			set
			{
				_searchItems = value;
			}
		}
		private Android.Widget.ImageView _rightImageView;
		public Android.Widget.ImageView RightImageView
		{
			get
			{
				return _rightImageView;
			}
			set
			{
				_rightImageView = value;
			}
		}
		private Java.Lang.Object _tag;
		public Java.Lang.Object Tag
		{
			get
			{
				return _tag;
			}
			set
			{
				_tag = value;
			}
		}
	}
}

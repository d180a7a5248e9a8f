/*
 * Carries the per-row state that GenericBaseAdapter stores in each row view's Tag; deriving from
 * Java.Lang.Object lets an instance be assigned to an Android view Tag.
 */
using System;
using Android.Views;
using Android.Widget;

namespace com.torrolix.mobile.droid
{
	public class BaseViewItem : Java.Lang.Object
	{
		/// <summary>
		/// GenericBaseAdapter uses this as the layout resource id it inflates, and compares it to
		/// decide whether a recycled view can be reused.
		/// </summary>
		protected int _id;
		protected int _rowType;
		protected object _object;
		protected View _inputView;
		protected CustomFieldDefinitionTag _customFieldTag;

		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public int RowType
		{
			get{ return _rowType; }
			set { _rowType = value; }
		}

		public object Object
		{
			get { return _object; }
			set { _object = value; }
		}

		public View InputView
		{
			get { return _inputView; }
			set { _inputView = value; }
		}

		public CustomFieldDefinitionTag CustomFieldDefinitionTag
		{
			get{ return _customFieldTag; }
			set { _customFieldTag = value; }
		}
	}
}

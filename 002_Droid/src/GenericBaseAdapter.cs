/*
 * Supplies list rows from BaseViewItem entries: each row inflates the layout whose resource id is
 * the item's Id, stores the item in the view's Tag, then raises SetupView so subscribers can bind
 * data to the view. A recycled view is reused only when the item last tagged on it has the same
 * Id, so rows with different layouts get a fresh inflation. Static helpers build StateListDrawable
 * backgrounds that show a color while pressed.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace com.torrolix.mobile.droid
{
	public class GenericBaseAdapterSetupArgs : EventArgs
	{
		protected View _view;
		protected BaseViewItem _item;

		public GenericBaseAdapterSetupArgs(View view, BaseViewItem item)
		{
			_view = view;
			_item = item;
		}

		public View View{ get{ return _view; } }

		public BaseViewItem Item { get{ return _item; } }
	}

	public class GenericBaseAdapter : BaseAdapter<BaseViewItem>
	{
		protected Activity _context;

		public List<BaseViewItem> Items
		{
			get { return _items; }
			set { _items = value; }
		}

		protected List<BaseViewItem> _items = new List<BaseViewItem>();

        /// <summary>
        /// Starts with an empty delegate, so it has a target even with no subscribers; handlers get
        /// GenericBaseAdapterSetupArgs typed as EventArgs and must cast.
        /// </summary>
        public event EventHandler SetupView = delegate { };
        protected static Color _dark_selected_color = new Color(195, 195, 195); // #c3c3c3
        protected static Color _selected_color = new Color(211, 211, 211); // #d3d3d3


		public GenericBaseAdapter(Activity context, List<BaseViewItem> items)
		{
			_items = items;
			_context = context;
		}

		public static StateListDrawable GetTransparentStateListDrawable (Drawable drawableDefault)
		{
			StateListDrawable retValue = new StateListDrawable();
			retValue.AddState(new [] { Android.Resource.Attribute.StatePressed }, new ColorDrawable(Color.Transparent));
			// StateListDrawable uses the first matching state, so this empty state set, which
			// matches everything, has to come after the pressed entry.
			retValue.AddState(new int[] { }, drawableDefault);
			return retValue;
		}

		public static StateListDrawable GetDarkStateListDrawable (Activity context)
		{
			StateListDrawable retValue = new StateListDrawable();
			retValue.AddState(new [] { Android.Resource.Attribute.StatePressed }, new ColorDrawable(_dark_selected_color));
			retValue.AddState(new int[] { }, new ColorDrawable(context.Resources.GetColor(Resource.Color.dark_background_color)));
			return retValue;
		}

		public static StateListDrawable GetStateListDrawable (Drawable drawableDefault)
		{
			StateListDrawable retValue = new StateListDrawable();
			retValue.AddState(new [] { Android.Resource.Attribute.StatePressed }, new ColorDrawable(_selected_color));
			retValue.AddState(new int[] { }, drawableDefault);
			return retValue;
		}

		public override long GetItemId(int position)
		{
			System.Console.WriteLine("GetItemId returns {0}", position);
			return 0;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			System.Console.WriteLine ("GetView was called for position {0}", position);
		
			BaseViewItem item = _items [position];

			View view = null;
			if(convertView != null)
			{
				// If the recycled view's item has layout Id 10 and this item has 12, the else
				// branch inflates layout 12 instead of reusing the view.
				if(((BaseViewItem)convertView.Tag).Id == item.Id)
				{
					view = convertView;
				}
				else
				{
					view = _context.LayoutInflater.Inflate(item.Id, parent, false);
				}
			}
			else
			{
				view = _context.LayoutInflater.Inflate(item.Id, parent, false);
			}

			// Set on reused views as well, so the Id check above always compares against the item
			// most recently bound to that view.
			view.Tag = item;

			if(SetupView != null)
			{
				SetupView(this, new GenericBaseAdapterSetupArgs(view, item));
			}

			return view;
		}

		public override int Count
		{
			get
			{
				System.Console.WriteLine ("Count returns {0}", _items.Count);
				return _items.Count;
			}
		}

		public override BaseViewItem this[int index]
		{
			get 
			{ 
				System.Console.WriteLine ("this[ {0} ] returns {1}", index, _items [index].ToString());
			return _items [index]; 
			}
		}
	}
}

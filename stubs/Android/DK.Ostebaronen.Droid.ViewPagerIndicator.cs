// Stand-in for DK.Ostebaronen.Droid.ViewPagerIndicator (page indicators following a ViewPager).
using System;
using Android.Content;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace DK.Ostebaronen.Droid.ViewPagerIndicator
{
	public class PageSelectedEventArgs : EventArgs
	{
		internal PageSelectedEventArgs(int position) { Position = position; }
		public int Position { get; }
	}

	public class CirclePageIndicator : View, ViewPager.IOnPageChangeListener
	{
		ViewPager pager;
		public CirclePageIndicator(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public int CurrentItem { get; set; }
		int PageCount => pager?.Adapter?.Count ?? 0;
		public event EventHandler<PageSelectedEventArgs> PageSelected;
		/// <summary>
		/// Unlike the library, which throws IllegalStateException when the pager has no adapter,
		/// this stub accepts any pager.
		/// </summary>
		public void SetViewPager(ViewPager view) { pager = view; view.AddOnPageChangeListener(this); }
		public void NotifyDataSetChanged() => CurrentItem = Math.Min(CurrentItem, Math.Max(0, PageCount - 1));
		public void OnPageSelected(int position)
		{
			CurrentItem = position;
			PageSelected?.Invoke(this, new PageSelectedEventArgs(position));
		}
		public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels) { }
		public void OnPageScrollStateChanged(int state) { }
	}

	// One tab (a TextView with the page's title) per page; a tab clicked shows its page.
	public class TabPageIndicator : HorizontalScrollView, ViewPager.IOnPageChangeListener
	{
		ViewPager pager;
		readonly LinearLayout tabs;
		public TabPageIndicator(Context context, IAttributeSet attrs) : base(context, attrs) { tabs = new LinearLayout(context); AddView(tabs); }
		internal int CurrentItem { get; private set; }
		/// <summary>
		/// As with the circle indicator, a pager with no adapter is accepted here and simply gives
		/// no tabs, where the library throws IllegalStateException.
		/// </summary>
		public void SetViewPager(ViewPager view) { pager = view; view.AddOnPageChangeListener(this); NotifyDataSetChanged(); }
		public void NotifyDataSetChanged()
		{
			tabs.RemoveAllViews();
			var adapter = pager?.Adapter;
			for (int i = 0; i < (adapter?.Count ?? 0); i++)
			{
				var page = i;
				var tab = new TextView(Context) { Text = adapter.GetPageTitleFormatted(i)?.ToString() ?? "" };
				tab.Click += (s, e) => pager.SetCurrentItem(page, true);
				tabs.AddView(tab);
			}
		}
		public void OnPageSelected(int position) => CurrentItem = position;
		public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels) { }
		public void OnPageScrollStateChanged(int state) { }
	}
}

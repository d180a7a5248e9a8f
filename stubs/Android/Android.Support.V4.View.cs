// Stand-in for Android.Support.V4.View (ViewPager instantiating its adapter's pages, PagerAdapter, GravityCompat).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Java.Lang;

namespace Android.Support.V4.View
{
	using View = Android.Views.View;
	using ViewGroup = Android.Views.ViewGroup;

	public sealed class GravityCompat : Java.Lang.Object { public const int Start = 8388611; }

	public abstract class PagerAdapter : Java.Lang.Object
	{
		internal event Action Changed;
		public abstract int Count { get; }
		public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new UnsupportedOperationException("Required method instantiateItem was not overridden");
		internal virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) { }
		public virtual IParcelable SaveState() => null;
		public virtual void RestoreState(IParcelable state, ClassLoader loader) { }
		public virtual ICharSequence GetPageTitleFormatted(int position) => null;
		public void NotifyDataSetChanged() => Changed?.Invoke();
	}

	public class ViewPager : ViewGroup
	{
		PagerAdapter adapter;
		readonly List<IOnPageChangeListener> pageListeners = new List<IOnPageChangeListener>();
		readonly List<IOnAdapterChangeListener> adapterListeners = new List<IOnAdapterChangeListener>();
		readonly Dictionary<int, Java.Lang.Object> pages = new Dictionary<int, Java.Lang.Object>();
		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }
		internal int CurrentItem { get; private set; }
		/// <summary>
		/// Any value is kept and pages are not repopulated on change; Android raises values below 1
		/// to 1 and repopulates.
		/// </summary>
		public int OffscreenPageLimit { get; set; } = 1;
		public PagerAdapter Adapter
		{
			get => adapter;
			set
			{
				var old = adapter;
				if (old != null) { old.Changed -= Populate; foreach (var p in pages) old.DestroyItem(this, p.Key, p.Value); pages.Clear(); }
				adapter = value;
				CurrentItem = 0;
				if (adapter != null) { adapter.Changed += Populate; Populate(); }
				foreach (var l in adapterListeners.ToList()) l?.OnAdapterChanged(this, old, value);
			}
		}
		// The current page and those within the offscreen limit are instantiated; the others are destroyed.
		void Populate()
		{
			if (adapter == null) return;
			int n = adapter.Count, lo = System.Math.Max(0, CurrentItem - OffscreenPageLimit), hi = System.Math.Min(n - 1, CurrentItem + OffscreenPageLimit);
			foreach (var k in pages.Keys.Where(k => k < lo || k > hi || k >= n).ToList()) { adapter.DestroyItem(this, k, pages[k]); pages.Remove(k); }
			for (int i = lo; i <= hi; i++) if (!pages.ContainsKey(i)) pages[i] = adapter.InstantiateItem(this, i);
		}
		/// <summary>
		/// smoothScroll is ignored: the page changes at once with no animation, and listeners get
		/// only OnPageSelected.
		/// </summary>
		public void SetCurrentItem(int item, bool smoothScroll)
		{
			if (adapter == null || adapter.Count == 0) return;
			item = System.Math.Clamp(item, 0, adapter.Count - 1);
			bool changed = item != CurrentItem;
			CurrentItem = item;
			Populate();
			if (changed) foreach (var l in pageListeners.ToList()) l.OnPageSelected(item);
		}
		public void AddOnPageChangeListener(IOnPageChangeListener listener) => pageListeners.Add(listener);
		public void AddOnAdapterChangeListener(IOnAdapterChangeListener listener) => adapterListeners.Add(listener);
		public interface IOnPageChangeListener : IJavaObject
		{
			void OnPageScrollStateChanged(int state);
			void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels);
			void OnPageSelected(int position);
		}
		public interface IOnAdapterChangeListener : IJavaObject { void OnAdapterChanged(ViewPager viewPager, PagerAdapter oldAdapter, PagerAdapter newAdapter); }
	}
}

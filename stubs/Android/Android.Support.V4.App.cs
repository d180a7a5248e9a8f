// Stand-in for Android.Support.V4.App (support fragments following their activity's lifecycle, fragment transactions, dialog and list fragments, notification builder).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Support.V4.App
{
	using View = Android.Views.View;

	public class Fragment : Java.Lang.Object
	{
		FragmentManager childManager;
		internal int State;
		internal int ContainerId;
		internal Bundle SavedState;
		public Fragment() { }
		public FragmentActivity Activity { get; internal set; }
		public Context Context => Activity;
		public Fragment ParentFragment { get; internal set; }
		public FragmentManager FragmentManager { get; internal set; }
		public FragmentManager ChildFragmentManager => childManager ??= new FragmentManager(Activity, this);
		public Bundle Arguments { get; set; }
		public Resources Resources => Activity.Resources;
		public string Tag { get; internal set; }
		public int Id => ContainerId;
		/// <summary>
		/// Internal here, while the support library's Fragment exposes View publicly.
		/// </summary>
		internal View View { get; set; }
		public bool HasOptionsMenu { get; set; }
		public bool RetainInstance { get; set; }
		internal bool IsAdded => Activity != null && FragmentManager != null && FragmentManager.Added.Contains(this);
		public bool IsHidden { get; internal set; }
		public bool IsVisible => IsAdded && !IsHidden && View != null && View.Visibility == ViewStates.Visible;

		public virtual void OnAttach(Context context) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnActivityCreated(Bundle savedInstanceState) { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnStop() { }
		public virtual void OnDestroyView() { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
		public virtual void OnSaveInstanceState(Bundle outState) { }
		public virtual void OnHiddenChanged(bool hidden) { }
		public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }
		public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
		public void StartActivity(Intent intent) => Activity.StartActivity(intent);
		public void StartActivityForResult(Intent intent, int requestCode) => Activity.StartActivityFromFragment(this, intent, requestCode);

		internal FragmentManager Children => childManager;
		internal virtual void CreatingView() { }
		internal virtual void ViewCreated() { }
		internal virtual void Started() { }
		internal virtual void DestroyingView() { }
	}

	public class DialogFragment : Fragment
	{
		bool dismissed;
		public DialogFragment() { }
		protected DialogFragment(IntPtr javaReference, JniHandleOwnership transfer) { }
		internal Dialog Dialog { get; private set; }
		/// <summary>
		/// These are internal fields here; in the support library both are set through public
		/// members.
		/// </summary>
		internal bool ShowsDialog = true;
		internal bool Cancelable = true;
		public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);
		public virtual void OnDismiss(IDialogInterface dialog) { if (!dismissed) Dismiss(); }
		public virtual void OnCancel(IDialogInterface dialog) { }
		public void Show(FragmentManager manager, string tag) { dismissed = false; manager.BeginTransaction().Add(this, tag).Commit(); }
		public int Show(FragmentTransaction transaction, string tag) { dismissed = false; return transaction.Add(this, tag).Commit(); }
		public void Dismiss()
		{
			if (dismissed) return;
			dismissed = true;
			Dialog?.Dismiss();
			if (FragmentManager != null) FragmentManager.BeginTransaction().Remove(this).Commit();
		}
		// As on Android: the dialog is made before the fragment's view, which then becomes its content.
		internal override void CreatingView() { if (ShowsDialog) Dialog = OnCreateDialog(SavedState); }
		internal override void ViewCreated()
		{
			if (!ShowsDialog) return;
			if (View != null) Dialog.SetContentView(View);
			Dialog.SetCancelable(Cancelable);
			Dialog.SetOnCancelListener(new Listener(this));
			Dialog.SetOnDismissListener(new Listener(this));
		}
		internal override void Started() { if (ShowsDialog && !dismissed) Dialog?.Show(); }
		internal override void DestroyingView() { dismissed = true; Dialog?.Dismiss(); }
		sealed class Listener : Java.Lang.Object, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
		{
			readonly DialogFragment fragment;
			public Listener(DialogFragment fragment) { this.fragment = fragment; }
			public void OnCancel(IDialogInterface dialog) => fragment.OnCancel(dialog);
			public void OnDismiss(IDialogInterface dialog) => fragment.OnDismiss(dialog);
		}
	}

	public class ListFragment : Fragment
	{
		IListAdapter adapter;
		public ListView ListView { get; private set; }
		public IListAdapter ListAdapter { get => adapter; set { adapter = value; if (ListView != null) ListView.Adapter = value; } }
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => new ListView(Activity) { Id = Android.Resource.Id.List };
		public virtual void OnListItemClick(ListView l, View v, int position, long id) { }
		internal override void ViewCreated()
		{
			ListView = View as ListView ?? View?.FindViewById<ListView>(Android.Resource.Id.List);
			if (ListView == null) return;
			if (adapter != null) ListView.Adapter = adapter;
			ListView.OnItemClickListener = new ItemClick(this);
		}
		sealed class ItemClick : Java.Lang.Object, AdapterView.IOnItemClickListener
		{
			readonly ListFragment fragment;
			public ItemClick(ListFragment fragment) { this.fragment = fragment; }
			public void OnItemClick(AdapterView parent, View view, int position, long id) => fragment.OnListItemClick((ListView)parent, view, position, id);
		}
	}

	public class FragmentActivity : Activity
	{
		FragmentManager manager;
		readonly List<Fragment> requesters = new List<Fragment>();
		// As the support library does: the asking fragment's index rides in the request code's upper 16 bits, and the
		// activity's OnActivityResult (the base one, when an override calls it) hands the result on to that fragment.
		internal void StartActivityFromFragment(Fragment fragment, Intent intent, int requestCode)
		{
			if (requestCode == -1) { StartActivityForResult(intent, -1); return; }
			if ((requestCode & ~0xffff) != 0) throw new Java.Lang.IllegalArgumentException("Can only use lower 16 bits for requestCode");
			if (!requesters.Contains(fragment)) requesters.Add(fragment);
			StartActivityForResult(intent, ((requesters.IndexOf(fragment) + 1) << 16) + requestCode);
		}
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			int i = (requestCode >> 16) - 1;
			if (i >= 0 && i < requesters.Count) requesters[i].OnActivityResult(requestCode & 0xffff, (int)resultCode, data);
		}
		public FragmentManager SupportFragmentManager => manager ??= new FragmentManager(this, null);
		internal override void StateChanged(int state) => SupportFragmentManager.MoveToState(state);
		internal override bool CreateOptionsMenu(IMenu menu)
		{
			var show = OnCreateOptionsMenu(menu);
			foreach (var f in SupportFragmentManager.MenuFragments()) f.OnCreateOptionsMenu(menu, MenuInflater);
			return show;
		}
		internal override bool SelectOptionsItem(IMenuItem item) =>
			OnOptionsItemSelected(item) || SupportFragmentManager.MenuFragments().Any(f => f.OnOptionsItemSelected(item));
	}

	// Fragments of an activity (or of a parent fragment), moved through the lifecycle states with their host.
	public class FragmentManager : Java.Lang.Object
	{
		internal const int Initializing = 0, Created = 1, Started = 2, Resumed = 3;
		readonly FragmentActivity host;
		readonly Fragment parent;
		internal readonly List<Fragment> Added = new List<Fragment>();
		int state;
		internal FragmentManager(FragmentActivity host, Fragment parent) { this.host = host; this.parent = parent; state = parent?.State ?? Initializing; }
		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
		public void PutFragment(Bundle bundle, string key, Fragment fragment) => bundle.PutString(key, "fragment:" + Added.IndexOf(fragment));
		public Fragment GetFragment(Bundle bundle, string key)
		{
			var s = bundle.GetString(key);
			return s != null && s.StartsWith("fragment:") && int.TryParse(s.Substring(9), out var i) && i >= 0 && i < Added.Count ? Added[i] : null;
		}
		internal IEnumerable<Fragment> MenuFragments() => Added.Where(f => !f.IsHidden && f.State >= Created).SelectMany(f => (f.HasOptionsMenu ? new[] { f } : new Fragment[0]).Concat(f.Children?.MenuFragments() ?? new Fragment[0])).ToList();

		internal void MoveToState(int newState)
		{
			state = newState;
			foreach (var f in Added.ToList()) Move(f, newState);
		}
		internal void Add(Fragment f, int containerId, string tag)
		{
			f.ContainerId = containerId; f.Tag = tag;
			f.Activity = host; f.FragmentManager = this; f.ParentFragment = parent;
			Added.Add(f);
			Move(f, state);
		}
		internal void Remove(Fragment f)
		{
			Move(f, Initializing);
			Added.Remove(f);
		}
		internal void SetHidden(Fragment f, bool hidden)
		{
			if (f.IsHidden == hidden) return;
			f.IsHidden = hidden;
			if (f.View != null) f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
			f.OnHiddenChanged(hidden);
		}
		ViewGroup Container(int id) => id == 0 ? null : (parent?.View ?? host.Window.DecorView).FindViewById(id) as ViewGroup;
		void Move(Fragment f, int target)
		{
			while (f.State < target)
			{
				switch (f.State)
				{
					case Initializing:
						f.Activity = host;
						f.OnAttach(host);
						f.OnCreate(f.SavedState);
						f.CreatingView();
						var container = Container(f.ContainerId);
						f.View = f.OnCreateView(host.LayoutInflater, container, f.SavedState);
						if (f.View != null && container != null) { container.AddView(f.View); if (f.IsHidden) f.View.Visibility = ViewStates.Gone; }
						f.ViewCreated();
						f.OnActivityCreated(f.SavedState);
						break;
					// Only the internal Started hook runs here, with no public OnStart, and no
					// OnViewCreated follows OnCreateView, though the support library calls both.
					case Created: f.Started(); break;
					case Started: f.OnResume(); break;
				}
				f.State++;
				f.Children?.MoveToState(f.State);
			}
			while (f.State > target)
			{
				f.State--;
				f.Children?.MoveToState(f.State);
				switch (f.State)
				{
					case Started: f.OnPause(); break;
					case Created: f.OnStop(); break;
					case Initializing:
						f.DestroyingView();
						f.OnDestroyView();
						if (f.View?.Parent is ViewGroup g) g.RemoveView(f.View);
						f.View = null;
						f.OnDestroy();
						f.OnDetach();
						break;
				}
			}
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		readonly List<Action> ops = new List<Action>();
		bool committed;
		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) { ops.Add(() => manager.Add(fragment, containerViewId, tag)); return this; }
		internal FragmentTransaction Add(Fragment fragment, string tag) => Add(0, fragment, tag);
		internal FragmentTransaction Remove(Fragment fragment) { ops.Add(() => manager.Remove(fragment)); return this; }
		public FragmentTransaction Hide(Fragment fragment) { ops.Add(() => manager.SetHidden(fragment, true)); return this; }
		public FragmentTransaction Show(Fragment fragment) { ops.Add(() => manager.SetHidden(fragment, false)); return this; }
		// Runs on the UI queue, as Android commits.
		public int Commit()
		{
			if (committed) throw new Java.Lang.IllegalStateException("commit already called");
			committed = true;
			Device.Post(() => ops.ForEach(op => op()));
			// Always 0 here; Android returns the back stack entry id, or a negative number when
			// the transaction was not added to the back stack.
			return 0;
		}
	}

	public abstract class FragmentStatePagerAdapter : Android.Support.V4.View.PagerAdapter
	{
		readonly FragmentManager manager;
		readonly Dictionary<int, Fragment> fragments = new Dictionary<int, Fragment>();
		protected FragmentStatePagerAdapter(FragmentManager fm) { manager = fm; }
		public abstract Fragment GetItem(int position);
		// The page's fragment goes into the pager (the container) through the fragment manager.
		public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
		{
			if (fragments.TryGetValue(position, out var f)) return f;
			f = fragments[position] = GetItem(position);
			// Added at once through the manager, not in a transaction committed at finishUpdate as
			// the support library does.
			manager.Add(f, container.Id, null);
			return f;
		}
		internal override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
		{
			if (fragments.Remove(position, out var f)) manager.Remove(f);
		}
		/// <summary>
		/// No fragment state is saved or restored here, unlike the support library, which keeps
		/// each destroyed page's saved state and restores it.
		/// </summary>
		public override IParcelable SaveState() => null;
		public override void RestoreState(IParcelable state, Java.Lang.ClassLoader loader) { }
	}

	/// <summary>
	/// No members here; the support library's ActivityCompat offers static helpers such as
	/// RequestPermissions.
	/// </summary>
	public class ActivityCompat : Java.Lang.Object { }

	public class NotificationCompat : Java.Lang.Object
	{
		public const int VisibilityPublic = 1;
		public const string CategoryService = "service";
		public class Builder : Java.Lang.Object
		{
			readonly Notification n = new Notification();
			public Builder(Context context) { }
			public Builder(Context context, string channelId) { n.ChannelId = channelId; }
			public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
			public Builder SetContentTitle(string title) { n.Title = title; return this; }
			public Builder SetContentText(string text) { n.Text = text; return this; }
			public Builder SetChannelId(string channelId) { n.ChannelId = channelId; return this; }
			public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
			public Builder SetNumber(int number) { n.Number = number; return this; }
			/// <summary>
			/// SetVisibility, SetCategory and SetDefaults ignore their argument here; Android's
			/// builder stores each on the notification.
			/// </summary>
			public Builder SetVisibility(int visibility) => this;
			public Builder SetCategory(string category) => this;
			public Builder SetDefaults(int defaults) => this;
			public Builder SetAutoCancel(bool autoCancel) { if (autoCancel) n.Flags |= NotificationFlags.AutoCancel; else n.Flags &= ~NotificationFlags.AutoCancel; return this; }
			/// <summary>
			/// Returns the same notification object on each call, where Android builds a new one
			/// each time.
			/// </summary>
			public Notification Build() => n;
		}
	}
}

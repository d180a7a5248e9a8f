// Stand-in for Android.Widget (widgets and layouts holding their state, adapter views asking their adapters, toasts, popup menus).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Java.Lang;

namespace Android.Widget
{
	public enum ToastLength { Short = 0, Long = 1 }
	public enum Orientation { Horizontal = 0, Vertical = 1 }
	[Flags] public enum ShowDividers { None = 0, Beginning = 1, Middle = 2 }
	public enum ChoiceMode { None = 0, Single = 1, MultipleModal = 3 }
	public enum ScrollState { Idle = 0, TouchScroll = 1, Fling = 2 }
	public enum LayoutRules { AlignParentRight = 11 }

	public class Toast : Java.Lang.Object
	{
		readonly string text;
		Toast(string text) { this.text = text; }
		/// <summary>
		/// The context and duration are ignored, and Show only records the text in Device.Toasts.
		/// Android draws the toast for a short or long time.
		/// </summary>
		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
		/// <summary>
		/// Does nothing in this stub; Android places the toast by the gravity and offsets.
		/// </summary>
		public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
		public void Show() { lock (Device.Toasts) Device.Toasts.Add(text); }
	}

	public class TextView : View
	{
		ICharSequence text = new Java.Lang.String("");
		Editable editable;
		readonly List<ITextWatcher> watchers = new List<ITextWatcher>();
		IOnEditorActionListener editorActionListener;
		public TextView(Context context) : base(context) { }
		public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public TextView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }

		public string Text { get => text.ToString(); set => SetText(value, BufferType.Normal); }
		public ICharSequence TextFormatted { get => text; set => SetText(value, BufferType.Normal); }
		public string Hint { get; set; }
		public IEditable EditableText => editable ??= new Editable(this);
		public InputTypes InputType { get; set; }
		public GravityFlags Gravity { get; set; }
		public IMovementMethod MovementMethod { get; set; }
		internal Color CurrentTextColor { get; private set; } = Color.Black;
		internal Color HintTextColor { get; private set; } = Color.Gray;
		internal Color HighlightColor { get; private set; }
		internal Typeface Typeface { get; private set; } = Typeface.Default;
		internal float TextSize { get; private set; } = 14;
		internal int MaxLines { get; private set; } = int.MaxValue;
		internal int MaxEms { get; private set; }
		internal int Lines { get; private set; }
		internal bool SingleLine { get; private set; }
		Drawable[] compound = new Drawable[4];

		public void SetText(string text, BufferType type) => SetText(new Java.Lang.String(text ?? ""), type);
		public void SetText(ICharSequence text, BufferType type)
		{
			var old = this.text;
			var now = text ?? new Java.Lang.String("");
			if (old.ToString() != now.ToString()) CheckThread();
			foreach (var w in watchers.ToList()) w.BeforeTextChanged(old, 0, old.Length(), now.Length());
			this.text = now;
			foreach (var w in watchers.ToList()) w.OnTextChanged(now, 0, old.Length(), now.Length());
			TextChanged?.Invoke(this, new TextChangedEventArgs(now));
			foreach (var w in watchers.ToList()) w.AfterTextChanged(EditableText);
			AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(EditableText));
		}
		public int Length() => text.Length();
		public void SetHint(int resid) => Hint = Context.GetString(resid);
		public void SetHint(string hint) => Hint = hint;
		public void SetTextColor(Color color) => CurrentTextColor = color;
		public void SetHintTextColor(Color color) => HintTextColor = color;
		public void SetHighlightColor(Color color) => HighlightColor = color;
		/// <summary>
		/// The style argument is dropped in this stub; Android derives a bold or italic face from
		/// it.
		/// </summary>
		public void SetTypeface(Typeface tf, TypefaceStyle style) => Typeface = tf;
		/// <summary>
		/// The unit is ignored, so the number is kept as given. Android converts it by the unit
		/// (sp, dp, px) into pixels.
		/// </summary>
		public void SetTextSize(ComplexUnitType unit, float size) => TextSize = size;
		public void SetSingleLine(bool singleLine) => SingleLine = singleLine;
		public void SetMaxLines(int maxLines) => MaxLines = maxLines;
		public void SetMaxEms(int maxems) => MaxEms = maxems;
		public void SetLines(int lines) => Lines = lines;
		/// <summary>
		/// Does nothing here; Android draws a shadow under the text.
		/// </summary>
		public void SetShadowLayer(float radius, float dx, float dy, Color color) { }
		public void SetCompoundDrawables(Drawable left, Drawable top, Drawable right, Drawable bottom) => compound = new[] { left, top, right, bottom };
		public void SetCompoundDrawablesWithIntrinsicBounds(int left, int top, int right, int bottom)
		{
			Drawable D(int id) => id == 0 ? null : Context.Resources.GetDrawable(id);
			SetCompoundDrawables(D(left), D(top), D(right), D(bottom));
		}
		public Drawable[] GetCompoundDrawables() => (Drawable[])compound.Clone();
		public void AddTextChangedListener(ITextWatcher watcher) => watchers.Add(watcher);
		public event EventHandler<TextChangedEventArgs> TextChanged;
		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
		public void SetOnEditorActionListener(IOnEditorActionListener l) => editorActionListener = l;
		// The keyboard's action key (Done, Search, ...) pressed in this view.
		internal void OnEditorAction(ImeAction actionCode) => editorActionListener?.OnEditorAction(this, actionCode, null);

		public enum BufferType { Normal = 0 }
		public interface IOnEditorActionListener : IJavaObject { bool OnEditorAction(TextView v, ImeAction actionId, KeyEvent e); }

		// The view's text as an editable: reads the current text, and edits go back through SetText.
		sealed class Editable : Java.Lang.Object, IEditable
		{
			readonly TextView view;
			public Editable(TextView view) { this.view = view; }
			string S => view.text.ToString();
			public int Length() => S.Length;
			public override string ToString() => S;
			public IEnumerator<char> GetEnumerator() => S.GetEnumerator();
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => S.GetEnumerator();
			/// <summary>
			/// Spans are dropped in this stub; Android's SetSpan attaches the object to that range
			/// of the text.
			/// </summary>
			public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) { }
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { Focusable = FocusableInTouchMode = true; }
		public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { Focusable = FocusableInTouchMode = true; }
		internal int SelectionStart { get; private set; }
		public void SetSelection(int index)
		{
			// Out-of-range positions throw System.IndexOutOfRangeException here, where Android
			// throws java.lang.IndexOutOfBoundsException.
			if (index < 0 || index > Length()) throw new IndexOutOfRangeException("setSelection " + index + " out of bounds");
			SelectionStart = index;
		}
	}

	public class AutoCompleteTextView : EditText
	{
		AdapterView.IOnItemClickListener itemClickListener;
		public AutoCompleteTextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public IListAdapter Adapter { get; set; }
		public int Threshold { get; set; } = 2;
		public AdapterView.IOnItemClickListener OnItemClickListener { get => itemClickListener; set => itemClickListener = value; }
		public bool IsPopupShowing { get; private set; }
		public void ShowDropDown() => IsPopupShowing = true;
		public void DismissDropDown() => IsPopupShowing = false;
		// A choice from the drop-down: its text goes into the view, then the listener hears of it with the item's view in the drop-down.
		internal void PerformCompletion(int position)
		{
			var item = Adapter.GetItem(position);
			var view = Adapter.GetView(position, null, Parent as ViewGroup);
			SetText(item?.ToString(), BufferType.Normal);
			DismissDropDown();
			// The listener hears of it from the drop-down's list, with the item's view, as on Android.
			var list = new ListView(Context) { Adapter = Adapter };
			itemClickListener?.OnItemClick(list, view, position, Adapter.GetItemId(position));
		}
	}

	public class Button : TextView
	{
		// A button has the platform's default background (a state list) until the app sets another.
		public Button(Context context) : base(context) { Background = new StateListDrawable(); }
		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { Background = new StateListDrawable(); }
	}

	public abstract class CompoundButton : Button
	{
		bool isChecked;
		IOnCheckedChangeListener checkedListener; EventHandler<CheckedChangeEventArgs> checkedChange;
		private protected CompoundButton(Context context) : base(context) { }
		protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value) return;
				isChecked = value;
				if (checkedListener != null) checkedListener.OnCheckedChanged(this, value);
				else checkedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}
		public Drawable ButtonDrawable { get; private set; }
		public void SetButtonDrawable(Drawable drawable) => ButtonDrawable = drawable;
		public void SetButtonDrawable(int resId) => ButtonDrawable = resId == 0 ? null : Context.Resources.GetDrawable(resId);
		internal void Toggle() => Checked = !Checked;
		public override bool PerformClick() { Toggle(); return base.PerformClick(); }
		public void SetOnCheckedChangeListener(IOnCheckedChangeListener listener) { checkedListener = listener; checkedChange = null; }
		public event EventHandler<CheckedChangeEventArgs> CheckedChange { add { checkedChange += value; checkedListener = null; } remove { checkedChange -= value; } }
		public interface IOnCheckedChangeListener : IJavaObject { void OnCheckedChanged(CompoundButton buttonView, bool isChecked); }
		public class CheckedChangeEventArgs : EventArgs
		{
			internal CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context) { }
		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
	public class RadioButton : CompoundButton
	{
		public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// Returns true whether or not a click listener ran; Android's CompoundButton returns true
		/// only when one did.
		/// </summary>
		public override bool PerformClick() { if (!Checked) Checked = true; return base.PerformClick() || true; }
	}
	public class Switch : CompoundButton
	{
		public Switch(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public string TextOn { get; set; }
		public string TextOff { get; set; }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public Drawable Drawable { get; private set; }
		internal int ImageResource { get; private set; }
		/// <summary>
		/// Starts null here, while Android's ImageView starts with the FIT_CENTER scale type.
		/// </summary>
		internal ScaleType CurrentScaleType { get; private set; }
		public void SetImageBitmap(Bitmap bm) { Drawable = bm == null ? null : new BitmapDrawable(bm); ImageResource = 0; }
		public void SetImageDrawable(Drawable drawable) { Drawable = drawable; ImageResource = 0; }
		public void SetImageResource(int resId) { Drawable = resId == 0 ? null : Context.Resources.GetDrawable(resId); ImageResource = resId; }
		/// <summary>
		/// Does nothing here; Android then resizes the view to keep the drawable's aspect ratio.
		/// </summary>
		public void SetAdjustViewBounds(bool adjustViewBounds) { }
		public void SetScaleType(ScaleType scaleType) => CurrentScaleType = scaleType;
		public sealed class ScaleType : Java.Lang.Object
		{
			public static ScaleType FitXy { get; } = new ScaleType();
		}
	}
	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }
		public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context) : base(context) { }
		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public bool Indeterminate { get; set; } = true;
	}

	public sealed class Space : View
	{
		public Space(Context context) : base(context) { }
		public Space(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	// The views inside the date and time picker dialogs.
	public class DatePicker : FrameLayout { public DatePicker(Context context) : base(context) { } }
	public class TimePicker : FrameLayout { public TimePicker(Context context) : base(context) { } }

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
			public GravityFlags Gravity { get; set; }
		}
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public Orientation Orientation { get; set; }
		public ShowDividers ShowDividers { get; set; }
		internal Drawable DividerDrawable { get; private set; }
		public void SetDividerDrawable(Drawable divider) => DividerDrawable = divider;
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(MarginLayoutParams source) : base(source) { }
			internal GravityFlags Gravity { get; set; }
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }
		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int w, int h) : base(w, h) { }
			internal readonly List<LayoutRules> Rules = new List<LayoutRules>();
			public void AddRule(LayoutRules verb) => Rules.Add(verb);
		}
	}

	public class TableLayout : LinearLayout
	{
		readonly HashSet<int> shrinkable = new HashSet<int>();
		public TableLayout(Context context) : base(context) { Orientation = Orientation.Vertical; }
		public TableLayout(Context context, IAttributeSet attrs) : base(context, attrs) { Orientation = Orientation.Vertical; }
		public bool StretchAllColumns { get; set; }
		public void SetColumnShrinkable(int columnIndex, bool isShrinkable) { if (isShrinkable) shrinkable.Add(columnIndex); else shrinkable.Remove(columnIndex); }
		public new class LayoutParams : LinearLayout.LayoutParams { public LayoutParams(int w, int h) : base(w, h) { } }
	}
	public class TableRow : LinearLayout
	{
		public TableRow(Context context) : base(context) { }
		public TableRow(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public new class LayoutParams : LinearLayout.LayoutParams { public LayoutParams(int w, int h) : base(w, h) { } }
	}

	public class GridLayout : ViewGroup
	{
		public GridLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public int ColumnCount { get; set; }
		public int RowCount { get; set; }
		public bool UseDefaultMargins { get; set; }
		public static Spec InvokeSpec(int start) => new Spec(start, 1);
		public static Spec InvokeSpec(int start, int size) => new Spec(start, size);
		public class Spec : Java.Lang.Object
		{
			internal Spec(int start, int size) { Start = start; Size = size; }
			internal int Start { get; }
			internal int Size { get; }
		}
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams() : base(WrapContent, WrapContent) { }
			public Spec ColumnSpec { get; set; }
			public Spec RowSpec { get; set; }
			internal GravityFlags Gravity { get; private set; }
			public void SetGravity(GravityFlags gravity) => Gravity = gravity;
		}
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ScrollView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public ScrollView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
		internal int ScrollY { get; private set; }
		/// <summary>
		/// Only y is kept, and it takes effect at once. Android scrolls to (x, y) with an
		/// animation.
		/// </summary>
		public void SmoothScrollTo(int x, int y) => ScrollY = y;
	}
	public class HorizontalScrollView : FrameLayout
	{
		public HorizontalScrollView(Context context) : base(context) { }
		public HorizontalScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public HorizontalScrollView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
	}
	public class AbsoluteLayout : ViewGroup
	{
		public AbsoluteLayout(Context context) : base(context) { }
		public AbsoluteLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class SearchView : LinearLayout
	{
		public SearchView(Context context, IAttributeSet attrs) : base(context, attrs) { AddView(new AutoCompleteTextView(context, null) { Id = Android.Resource.Id.SearchSrcText }); }
		public string Query { get; private set; } = "";
		internal string QueryHint { get; private set; }
		public bool Iconified { get; set; } = true;
		public void SetQueryHint(string hint) => QueryHint = hint;
		public void SetQuery(string query, bool submit)
		{
			Query = query ?? "";
			QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(Query));
			if (submit) QueryTextSubmit?.Invoke(this, new QueryTextSubmitEventArgs());
		}
		// The close (X) button: clears the query unless a Close handler takes it.
		internal void PerformClose()
		{
			var e = new CloseEventArgs();
			Close?.Invoke(this, e);
			if (!e.Handled) { SetQuery("", false); Iconified = true; }
		}
		public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;
		public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;
		public event EventHandler<CloseEventArgs> Close;
		public class QueryTextChangeEventArgs : EventArgs
		{
			internal QueryTextChangeEventArgs(string newText) { NewText = newText; }
			public string NewText { get; }
		}
		public class QueryTextSubmitEventArgs : EventArgs
		{
			internal QueryTextSubmitEventArgs() { }
		}
		public class CloseEventArgs : EventArgs
		{
			internal CloseEventArgs() { }
			internal bool Handled { get; set; }
		}
	}

	public interface IAdapter : IJavaObject
	{
		int Count { get; }
		Java.Lang.Object GetItem(int position);
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}
	public interface IListAdapter : IAdapter
	{
		bool AreAllItemsEnabled();
		bool IsEnabled(int position);
	}
	public interface ISpinnerAdapter : IAdapter { View GetDropDownView(int position, View convertView, ViewGroup parent); }
	public interface IFilterable : IJavaObject { Filter Filter { get; } }

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
	{
		protected BaseAdapter() { }
		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem(int position);
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
		public virtual bool AreAllItemsEnabled() => true;
		public virtual bool IsEnabled(int position) => true;
		public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);
		internal event Action Changed;
		public virtual void NotifyDataSetChanged() => Changed?.Invoke();
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		protected BaseAdapter() { }
		public abstract T this[int position] { get; }
		public override Java.Lang.Object GetItem(int position) => Wrap(this[position]);
		internal static Java.Lang.Object Wrap(object o) => o switch { null => null, Java.Lang.Object j => j, string s => s, int i => i, _ => new Java.Lang.Object.Boxed(o) };
	}

	public class ArrayAdapter : BaseAdapter, IFilterable
	{
		readonly int resource;
		internal readonly List<object> Items = new List<object>();
		private protected ArrayAdapter(Context context, int textViewResourceId) { Context = context; resource = textViewResourceId; }
		public Context Context { get; }
		public override int Count => Items.Count;
		public override Java.Lang.Object GetItem(int position) => BaseAdapter<object>.Wrap(Items[position]);
		public override long GetItemId(int position) => position;
		// The item's text in a view made from the adapter's layout (a TextView when the layout is one).
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? LayoutInflater.From(Context).Inflate(resource, parent, false);
			// A layout whose root is not a TextView gives a new, detached TextView here. Android's
			// ArrayAdapter throws IllegalStateException, asking for a TextView.
			var text = view as TextView ?? new TextView(Context);
			text.Text = Items[position]?.ToString();
			return text;
		}
		public virtual Filter Filter => new ItemFilter(this);
		sealed class ItemFilter : Filter
		{
			readonly ArrayAdapter adapter;
			public ItemFilter(ArrayAdapter adapter) { this.adapter = adapter; }
			/// <summary>
			/// Every item is kept whatever the constraint. Android's ArrayAdapter filter keeps only
			/// items whose text, or a word of it, starts with the constraint, case aside.
			/// </summary>
			protected override FilterResults PerformFiltering(ICharSequence constraint) => new FilterResults { Count = adapter.Items.Count };
			protected override void PublishResults(ICharSequence constraint, FilterResults results) => adapter.NotifyDataSetChanged();
		}
	}

	public class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId) { }
		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId) { Items.AddRange(objects.Cast<object>()); }
		public new T GetItem(int position) => (T)Items[position];
		public void Add(T @object) { Items.Add(@object); NotifyDataSetChanged(); }
	}

	public abstract class Filter : Java.Lang.Object
	{
		protected abstract FilterResults PerformFiltering(ICharSequence constraint);
		protected abstract void PublishResults(ICharSequence constraint, FilterResults results);
		// Filters on a worker, publishes on the UI thread, as Android does.
		internal void InvokeFilter(string constraint)
		{
			var c = constraint == null ? null : new Java.Lang.String(constraint);
			System.Threading.Tasks.Task.Run(() => { var r = PerformFiltering(c); Device.Post(() => PublishResults(c, r)); });
		}
		public class FilterResults : Java.Lang.Object
		{
			public int Count { get; set; }
			public Java.Lang.Object Values { get; set; }
		}
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		internal abstract IAdapter RawAdapter { get; }
		public IOnItemClickListener OnItemClickListener { get; set; }
		public int Count => RawAdapter?.Count ?? 0;
		internal int SelectedItemPosition { get; private set; } = -1;
		public Java.Lang.Object GetItemAtPosition(int position) => RawAdapter?.GetItem(position);
		internal void SetSelection(int position)
		{
			SelectedItemPosition = position;
		}
		internal bool PerformItemClick(View view, int position, long id)
		{
			if (OnItemClickListener == null) return false;
			OnItemClickListener.OnItemClick(this, view, position, id);
			return true;
		}
		public interface IOnItemClickListener : IJavaObject { void OnItemClick(AdapterView parent, View view, int position, long id); }
	}

	public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
	{
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public virtual T Adapter { get; set; }
		internal override IAdapter RawAdapter => Adapter;
	}

	public abstract class AbsListView : AdapterView<IListAdapter>
	{
		readonly HashSet<int> checkedPositions = new HashSet<int>();
		IMultiChoiceModeListener multiChoiceListener;
		DeviceActionMode actionMode;
		protected AbsListView(Context context) : base(context) { }
		protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ChoiceMode ChoiceMode { get; set; }
		internal IOnScrollListener ScrollListener { get; private set; }
		public int CheckedItemPosition => ChoiceMode == ChoiceMode.Single && checkedPositions.Count == 1 ? checkedPositions.First() : -1;
		internal bool IsItemChecked(int position) => checkedPositions.Contains(position);
		// Checking an item in MultipleModal mode starts the action mode; unchecking the last ends it.
		internal void SetItemChecked(int position, bool value)
		{
			if (ChoiceMode == ChoiceMode.Single) checkedPositions.Clear();
			if (value == checkedPositions.Contains(position)) return;
			if (value) checkedPositions.Add(position); else checkedPositions.Remove(position);
			if (ChoiceMode != ChoiceMode.MultipleModal || multiChoiceListener == null) return;
			if (value && (actionMode == null || actionMode.Finished))
			{
				actionMode = new DeviceActionMode(Context, multiChoiceListener);
				if (!actionMode.Start()) { actionMode = null; checkedPositions.Clear(); return; }
				// The list's action mode is the activity's contextual bar; when it ends, the choices are cleared.
				actionMode.Ended = checkedPositions.Clear;
				if (Context is App.Activity activity) activity.CurrentActionMode = actionMode;
			}
			if (actionMode == null) return;
			multiChoiceListener.OnItemCheckedStateChanged(actionMode, position, RawAdapter?.GetItemId(position) ?? position, value);
			if (checkedPositions.Count == 0) actionMode.Finish();
		}
		// A long press on an item of a MultipleModal list, or a touch while its action mode is on, toggles the item's check.
		internal void ToggleItemChecked(int position) => SetItemChecked(position, !checkedPositions.Contains(position));
		public void SetOnScrollListener(IOnScrollListener l) => ScrollListener = l;
		public void SetMultiChoiceModeListener(IMultiChoiceModeListener listener) => multiChoiceListener = listener;
		public interface IOnScrollListener : IJavaObject
		{
			void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount);
			void OnScrollStateChanged(AbsListView view, ScrollState scrollState);
		}
		public interface IMultiChoiceModeListener : ActionMode.ICallback
		{
			void OnItemCheckedStateChanged(ActionMode mode, int position, long id, bool @checked);
		}
		public new class LayoutParams : ViewGroup.LayoutParams { public LayoutParams(int w, int h) : base(w, h) { } }
	}

	public class ListView : AbsListView
	{
		public ListView(Context context) : base(context) { }
		public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		internal int SelectionFromTop { get; private set; }
		public void SetSelectionFromTop(int position, int y) { SelectionFromTop = y; SetSelection(position); }
	}

	public class PopupMenu : Java.Lang.Object
	{
		readonly Context context;
		/// <summary>
		/// The anchor and gravity are ignored, and Show only records the menu as open. Android
		/// draws the menu next to the anchor.
		/// </summary>
		public PopupMenu(Context context, View anchor) { this.context = context; }
		public PopupMenu(Context context, View anchor, GravityFlags gravity) : this(context, anchor) { }
		public IMenu Menu { get; } = new Views.Menu();
		public void Inflate(int menuRes) => new MenuInflater(context).Inflate(menuRes, Menu);
		public void Show() { lock (Device.Windows) if (!Device.Windows.Contains(this)) Device.Windows.Add(this); }
		public void Dismiss() { lock (Device.Windows) Device.Windows.Remove(this); }
		public event EventHandler<MenuItemClickEventArgs> MenuItemClick;
		// A choice of item: the menu closes and the handler hears of it.
		internal bool PerformItemClick(IMenuItem item)
		{
			Dismiss();
			var e = new MenuItemClickEventArgs(true, item);
			MenuItemClick?.Invoke(this, e);
			return e.Handled;
		}
		public class MenuItemClickEventArgs : EventArgs
		{
			internal MenuItemClickEventArgs(bool handled, IMenuItem item) { Handled = handled; Item = item; }
			internal bool Handled { get; set; }
			public IMenuItem Item { get; }
		}
	}
}

// Stand-in for FL_WK_DroidLayout (FloatLabeledEditText: an EditText whose hint floats above it as a label).
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace FL_WK_DroidLayout
{
	public class FloatLabeledEditText : FrameLayout
	{
		readonly TextView label;
		readonly EditText edit;
		public FloatLabeledEditText(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			label = new TextView(context);
			edit = new EditText(context);
			AddView(label);
			AddView(edit);
		}
		public ITextWatcher TextWatcher { get; set; }
		public EditText GetEditText() => edit;
		public void SetHint(string hint) { edit.Hint = hint; label.Text = hint; }
		public interface ITextWatcher : IJavaObject { }
		public interface IOnTouchHandler : IJavaObject
		{
			void OnTouchUp(int position, EditText view);
			void OnTouchDown(int position, EditText view);
		}
	}
}

// The app's own base of its screens (missing from the first commit): the current organization and its colours,
// and the focus listener the branded input fields get (Helpers.SetupBranding).
using Android.Content.Res;
using Android.Graphics;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.droid
{
	public class BaseAppcompatActivity : AppCompatActivity, View.IOnFocusChangeListener
	{
		// The organization the screen works for; each screen sets the one it uses.
		protected Organization pk;
		protected Organization _organization;
		protected Button _saveButton, _cancelButton, _deleteButton;

		// The organization's accent colour, else the app's.
		public ColorStateList GetCurrentColorStateList()
		{
			// pk takes precedence; _organization is used only while pk is null.
			var org = pk ?? _organization;
			int color = org != null && !string.IsNullOrEmpty(org.AccentColor) ? Color.ParseColor(org.AccentColor) : (int)Resources.GetColor(Resource.Color.colorAccent);
			// A single empty state set matches every state, so the same colour applies whether the
			// view is focused, pressed or disabled.
			return new ColorStateList(new int[][] { new int[] { } }, new int[] { color });
		}

		protected void SetButtonColor(View view)
		{
			view.BackgroundTintList = GetCurrentColorStateList();
		}

		// A branded field shows the organization's colour while it has the focus.
		public virtual void OnFocusChange(View v, bool hasFocus)
		{
			// A null tint on focus loss returns the field to its default background tint.
			v.BackgroundTintList = hasFocus ? GetCurrentColorStateList() : null;
		}
	}
}

/*
 * Declares what a list item provides: it builds its own Android view for a parent, handles clicks
 * and says whether it supports selection.
 */
namespace com.torrolix.mobile.droid
{
  public interface TorrolixView : Android.Views.View.IOnClickListener
  {
    Android.Views.View CurrentView { get; set; }
    
    Android.Views.View GetView(Android.Views.View convertView, Android.Views.ViewGroup parent);
    bool SupportSelection();
    Android.App.Activity Context { get; set; }
  }
}

/*
 * Registers a portrait-locked activity that inherits all behaviour from TakePhotoActivity
 * unchanged.
 */
using Android.App;
using Android.Content.PM;

namespace com.torrolix.mobile.droid
{
	[Activity(Label = "TakePhotoActivity", ScreenOrientation = ScreenOrientation.Portrait)]	
	public class TakePhotoActivityPortrait : TakePhotoActivity
	{	
	}
}

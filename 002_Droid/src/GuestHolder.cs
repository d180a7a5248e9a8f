/*
 * Wraps a Guest in a Java.Lang.Object so Android APIs can hold it.
 */
using Android.Runtime;
using com.torrolix.mobile.core.BL;
using Java.Lang;

namespace com.torrolix.mobile.droid
{
	internal class GuestHolder : Java.Lang.Object
	{
    	public Guest Guest { get; set; }
	}
}

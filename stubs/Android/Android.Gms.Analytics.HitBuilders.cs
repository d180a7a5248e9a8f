// Stand-in for Android.Gms.Analytics.HitBuilders (builders of analytics hits: parameter maps).
using System.Collections.Generic;

namespace Android.Gms.Analytics.HitBuilders
{
	public class HitBuilder : Java.Lang.Object
	{
		private protected readonly Dictionary<string, string> values = new Dictionary<string, string>();
		public IDictionary<string, string> Build() => new Dictionary<string, string>(values);
	}
	public class ScreenViewBuilder : HitBuilder
	{
		public ScreenViewBuilder() { values["&t"] = "screenview"; }
	}
	public class EventBuilder : HitBuilder
	{
		public EventBuilder() { values["&t"] = "event"; }
		public EventBuilder SetCategory(string category) { values["&ec"] = category; return this; }
		public EventBuilder SetAction(string action) { values["&ea"] = action; return this; }
		public EventBuilder SetLabel(string label) { values["&el"] = label; return this; }
	}
	public class ExceptionBuilder : HitBuilder
	{
		public ExceptionBuilder() { values["&t"] = "exception"; }
		public ExceptionBuilder SetDescription(string description) { values["&exd"] = description; return this; }
		public ExceptionBuilder SetFatal(bool fatal) { values["&exf"] = fatal ? "1" : "0"; return this; }
	}
}

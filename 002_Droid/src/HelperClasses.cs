/*
 * Holds a mutable record of an activity's run state, its Type and a name. The constructor sets all
 * three fields, and each property reads or overwrites its backing field directly, with no
 * validation or change notification.
 */
using System;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;

using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid {
	public class ActiveActivity {
		public enum Status {
			RUNNING,
			STOPPED,
			NONEXISTENT
		}

		protected Status _state;
		protected Type _type;
		protected string _name;

		public ActiveActivity(Status state, Type type, string name) {
			_state = state;
			_type = type;
			_name = name;
		}

		public Status State {
			get { return _state; }

			set {
				_state = value;
			}
		}

		public Type Type {
			get {
				return _type;
			}

			set {
				_type = value;
			}
		}

		public string Name {
			get {
				return _name;
			}

			set {
				_name = value;
			}
		}
	}
}

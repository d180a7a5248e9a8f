/*
 * Shows a date-and-time field whose EditText never takes typed input. While no date is set,
 * tapping the field runs a date picker and then a time picker. Once a date exists, the text holds
 * separate clickable date and time spans, and each one opens its own picker. Every change goes
 * through UpdateDateTime, which rebuilds _date as a UTC DateTime, redraws the spans and raises the
 * caller's change handler. An optional pre-set callback can stop a span's picker from opening by
 * completing a TaskCompletionSource with false.
 */
using System;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Android.Support.V7.App;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Support.Design.Widget;
using System.Threading.Tasks;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Passed to the change handler: the new value, which part changed, and the caller's
	/// constructor object returned unchanged, so one handler can tell several fields apart.
	/// </summary>
	public class DateChangedArgs:EventArgs
	{
		public DateTime Date{ get; set;}
		public UpdateType TypeOfUpdate { get; set; }
		public object Args { get; set; }


		/// <summary>
		/// ALL replaces date and time together, DATE keeps the current hour and minute, and TIME
		/// keeps the current day.
		/// </summary>
		public enum UpdateType
		{
			ALL,
			DATE,
			TIME
		}
	}



	public class DateTimePickerFloatEdit
	{
		public View View { get; protected set;}
		protected TextInputLayout _il = null;
		protected Activity _activity = null;
		protected string _hint = null;
		protected string _hintEmpty = null;
		protected DateTime? _date = null;
		protected EventHandler<DateChangedArgs>  _handleChange;
		protected bool _readonly;
		/// <summary>
		/// Gets the part about to be edited, _dateChangeArgs and a completion source; a span's
		/// picker opens only after that source completes with true.
		/// </summary>
		protected System.Action<DateChangedArgs.UpdateType, object, TaskCompletionSource<bool>> _preSetDate;
		protected object _dateChangeArgs;
		protected Func<DateTime> _funcGetDefaultDate;
        protected Organization _organization;

		public DateTimePickerFloatEdit(Activity activity, string hintFullInstruction, string hintLabel, EventHandler<DateChangedArgs> handleChange, DateTime? date, object DateChangeArgs, bool readOnly, System.Action<DateChangedArgs.UpdateType, object, TaskCompletionSource<bool>> preSetDate, Func<DateTime> funcGetDefaultDate, Organization organization)
        {
            _organization = organization;
			_funcGetDefaultDate = funcGetDefaultDate;
			_preSetDate = preSetDate;
			_readonly = readOnly;
			_date = date ;
			_dateChangeArgs = DateChangeArgs;
			_hint = hintLabel;
			_hintEmpty = hintFullInstruction;
			_activity = activity;
			_handleChange = handleChange;

			View = _activity.LayoutInflater.Inflate(Resource.Layout.list_item_edittext_datetime, null);

			_il = View.FindViewById<TextInputLayout>(Resource.Id.list_item_edittext_datetime_textinputlayout_date);
			// The condition reduces to whether _date is null or DateTime.MinValue; _readonly only
			// decides whether the whole-field click handler is attached.
			if ((!_date.HasValue || _date.Value == DateTime.MinValue) && !_readonly || (!_date.HasValue || _date.Value == DateTime.MinValue))
			{
				//ITEM NOT SET
				if (!_readonly)
				{
					_il.EditText.Hint = _hintEmpty;
					_il.EditText.Click += HandleEditTextClick;
				}
				else
				{
					_il.EditText.Hint = _hintEmpty;
				}
			}
			else
			{
				// A preset date is drawn at once, which also raises _handleChange with type ALL
				// during construction.
				UpdateDateTime (_date.Value.Year, _date.Value.Month, _date.Value.Day, _date.Value.Hour, _date.Value.Minute,DateChangedArgs.UpdateType.ALL);
			}
			// A non-focusable EditText with a null input type cannot take typed text, so taps and
			// spans are the only way to change the value.
			_il.EditText.Focusable = false;
			_il.EditText.InputType = Android.Text.InputTypes.Null;



		}

		/// <summary>
		/// An empty field is only enabled or disabled, and its click handler is left as it was. A
		/// filled field has its text rebuilt, so spans appear or vanish with _readonly, and it is
		/// greyed when read-only.
		/// </summary>
		void EnableDisable()
		{
			if (!_date.HasValue || _date.Value == DateTime.MinValue){
				if (_readonly == true)
					_il.EditText.Enabled = false;
				else
					_il.EditText.Enabled = true;
				return;
			}
			_il.EditText.TextFormatted = GetSpannableDateString();

			if (_readonly == true) {
				_il.EditText.SetTextColor (Color.LightGray);
			} else {
                _il.EditText.SetTextColor(Helpers.IsDarkMode() ? Android.Graphics.Color.White : Android.Graphics.Color.Black);
            }
		}

		public bool Readonly
		{
			get
			{
				return _readonly;
			}
			set
			{
				_readonly = value;
				EnableDisable ();
			}
		}

		/// <summary>
		/// Reading an empty field returns DateTime.MinValue; setting only stores the value, without
		/// redrawing or raising _handleChange.
		/// </summary>
		public DateTime Date
		{
			get
			{
				return _date.GetValueOrDefault();
			}
			set
			{
				_date = value;
			}
		}

		/// <summary>
		/// _date is replaced by the default before the dialog opens. If the user cancels, Date
		/// returns that default while the field still shows the empty hint.
		/// </summary>
		void HandleEditTextClick (object sender, EventArgs args)
		{
			Helpers.HideSoftKeyboard (_activity);

			_date = DateTime.Now;
			if (_funcGetDefaultDate != null)
			{
				_date = _funcGetDefaultDate ();
			}

			// DatePickerDialog counts months from 0, hence Month - 1 here and MonthOfYear + 1 when
			// reading back. March goes in as 2 and comes back as 2 + 1.
			DatePickerDialog dialog = new DatePickerDialog (_activity, async (senderDP, eDate) => {

				// The time picker opens only if the date picker view reports being shown; the
				// chosen time then commits both parts as ALL.
				if (((View)senderDP).IsShown)
				{
					TimePickerDialog dialogTime = new TimePickerDialog (_activity, async (senderTP, eTime) => {

						UpdateDateTime (eDate.Year, eDate.MonthOfYear + 1, eDate.DayOfMonth, eTime.HourOfDay, eTime.Minute,DateChangedArgs.UpdateType.ALL);

					}, _date.Value.Hour, _date.Value.Minute, true);

					dialogTime.Show ();
				}
			}, _date.Value.Year, _date.Value.Month - 1, _date.Value.Day);

			dialog.Show ();
		}

		/// <summary>
		/// Applies span changes to this field's own _date. For DATE, the span's midnight time is
		/// ignored and the current hour and minute are kept.
		/// </summary>
		void HandleDateChange (object sender, DateChangedArgs args)
		{
			UpdateDateTime (args.Date.Year, args.Date.Month, args.Date.Day, args.Date.Hour, args.Date.Minute, args.TypeOfUpdate);
		}

		Android.Text.SpannableString GetSpannableDateString()
		{
            string strDate = StringResourceAccessor.GetString("DATE");
			SpannableString ss = new SpannableString (string.Format ("{0}: {1}     {2}: {3}", 
                                                                     strDate,
				_date.Value.ToString (Utilities.GetFormatDate ()),
                                                                     StringResourceAccessor.GetString ("TIME"),
				                                           _date.Value.ToString ("HH:mm")
			                                           ));

			if (!_readonly) {
                // The date span is fixed at 10 characters, starting after the label and ': '. With
                // a 4-letter label it covers characters 6 to 16. The time span is the last 5
                // characters, which HH:mm always fills.
                int startdate = strDate.Length + 2;
				int enddate = startdate + 10;
				int starttime = ss.Length () - 5;
				int endtime = ss.Length ();

                // DateTime? is a value type, so despite ref each span keeps its own snapshot of
                // _date. Every redraw builds fresh spans, which keeps the snapshots current.
                DateTimePickerFloatEditClickableSpan dateSpan = new DateTimePickerFloatEditClickableSpan(_activity, _il.EditText, ref _date, _dateChangeArgs, HandleDateChange, _preSetDate, _organization);
                DateTimePickerFloatEditClickableSpan timeSpan = new DateTimePickerFloatEditClickableSpan(_activity, _il.EditText, ref _date, _dateChangeArgs, HandleDateChange, _preSetDate, _organization, false);

                ss.SetSpan (dateSpan, startdate, enddate, SpanTypes.ExclusiveExclusive);
                ss.SetSpan (timeSpan, starttime, endtime, SpanTypes.ExclusiveExclusive);
            }

			return ss;
		}

		/// <summary>
		/// DATE and TIME read the existing _date, so they need a value; only spans reach them, and
		/// spans exist only once a date is set. The parts are stamped as UTC without conversion.
		/// </summary>
		void UpdateDateTime (int year, int month, int day, int hour, int minute, DateChangedArgs.UpdateType type)
		{
			if (type == DateChangedArgs.UpdateType.ALL)
				_date = new DateTime (year, month, day, hour, minute, 0, 0, DateTimeKind.Utc);
			else if (type == DateChangedArgs.UpdateType.DATE) 
			{
				_date = new DateTime (year, month, day, _date.Value.Hour, _date.Value.Minute, 0, 0, DateTimeKind.Utc);
			}
			else
			{
				_date = new DateTime (_date.Value.Year, _date.Value.Month, _date.Value.Day, hour, minute, 0, 0, DateTimeKind.Utc);
			}

			_il.EditText.TextFormatted = GetSpannableDateString ();
			// LinkMovementMethod routes taps to the ClickableSpans; the transparent highlight
			// hides the tint a tap would otherwise draw.
			_il.EditText.MovementMethod = new LinkMovementMethod ();
			_il.EditText.SetHighlightColor (Color.Transparent);



			_il.Hint = _hint;
			// After the first value the whole-field click is detached, so only the spans respond.
			_il.EditText.Click -= HandleEditTextClick;

			if (_handleChange != null)
				_handleChange (this, new DateChangedArgs () { Date = _date.Value, TypeOfUpdate = type,Args = _dateChangeArgs });
			
		}

		public class DateTimePickerFloatEditClickableSpan:ClickableSpan
		{
			protected Activity _act;
			protected bool _isDate;
			protected EditText _et = null;
			protected DateTime? _date = null;
			protected EventHandler<DateChangedArgs>  _handleChange;
			protected System.Action<DateChangedArgs.UpdateType,object,TaskCompletionSource<bool>> _preSetDate;
			protected object _dateChangeArgs;
            protected Organization _organization;
			public DateTimePickerFloatEditClickableSpan(Activity act, EditText et, ref DateTime? date, object DateChangeArgs, EventHandler<DateChangedArgs> handleChange, System.Action<DateChangedArgs.UpdateType,object,TaskCompletionSource<bool>> preSetDate, Organization organization, bool isDate = true)
			{
				_preSetDate = preSetDate;
				_dateChangeArgs = DateChangeArgs;
				_isDate = isDate;
				_act = act;
				_et = et;
				_date = date;
				_handleChange = handleChange;
                _organization = organization;
			}

            /// <summary>
            /// If _preSetDate never completes the source, the await never resumes and no picker
            /// opens; a false result ends the click silently.
            /// </summary>
            public async override void OnClick(View widget)
            {
				Helpers.HideSoftKeyboard (_act);
				TaskCompletionSource<bool> preSetDateCompletionSource = new TaskCompletionSource<bool> ();

				if (_isDate) {
					if (_preSetDate != null)
					{
						_preSetDate(DateChangedArgs.UpdateType.DATE,_dateChangeArgs,preSetDateCompletionSource);
						if (await preSetDateCompletionSource.Task == false)
							return;
					}

					DatePickerDialog dialog = new DatePickerDialog (_act, async (sender, e) => {
						_date = new DateTime (e.Year, e.MonthOfYear + 1, e.DayOfMonth, 0, 0, 0, 0, DateTimeKind.Utc);
						if (_handleChange != null)
							_handleChange (this, new DateChangedArgs () { Date = _date.Value, TypeOfUpdate = DateChangedArgs.UpdateType.DATE,Args = _dateChangeArgs });

					}, _date.Value.Year, _date.Value.Month - 1, _date.Value.Day);

					dialog.Show ();
				} else {

					if (_preSetDate != null)
					{
						_preSetDate(DateChangedArgs.UpdateType.TIME,_dateChangeArgs,preSetDateCompletionSource);
						if (await preSetDateCompletionSource.Task == false)
							return;
					}


					TimePickerDialog dialog = new TimePickerDialog (_act, (sender, e) => {

						// The day comes from this span's snapshot, but the owner takes only the
						// hour and minute.
						_date = new DateTime(_date.Value.Year, _date.Value.Month, _date.Value.Day, e.HourOfDay, e.Minute, 0, 0, DateTimeKind.Utc );
						if (_handleChange != null)
							_handleChange(this,new DateChangedArgs(){Date = _date.Value, TypeOfUpdate = DateChangedArgs.UpdateType.TIME, Args = _dateChangeArgs});

					}, _date.Value.Hour, _date.Value.Minute, true);
					dialog.Show ();
				}
            }

		    public override void UpdateDrawState(TextPaint ds)
            {
		        base.UpdateDrawState(ds);
                // An accent colour that Color.ParseColor rejects is ignored, and the span keeps
                // the colour set by base.UpdateDrawState.
                if (_organization != null && _organization.AccentColor != null)
                {
                    try
                    {
                        ds.Color = Android.Graphics.Color.ParseColor(_organization.AccentColor);
                    }
                    catch { }
                }

				ds.UnderlineText = false;
		    }
		}
	}
}

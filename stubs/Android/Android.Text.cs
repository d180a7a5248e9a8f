// Stand-in for Android.Text (char sequences with spans kept as plain text, editables, text watchers, input types, Html).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Android.Runtime;
using Java.Lang;

namespace Android.Text
{
	[Flags]
	public enum InputTypes { Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, TextVariationPassword = 0x80, NumberFlagSigned = 0x1000, NumberFlagDecimal = 0x2000, TextFlagCapSentences = 0x4000, TextFlagMultiLine = 0x20000 }
	public enum SpanTypes { ExclusiveExclusive = 33 }

	public interface ISpanned : ICharSequence { }
	public interface ISpannable : ISpanned { void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags); }
	public interface IEditable : ICharSequence, ISpannable { }

	public interface ITextWatcher : IJavaObject
	{
		void AfterTextChanged(IEditable s);
		void BeforeTextChanged(ICharSequence s, int start, int count, int after);
		void OnTextChanged(ICharSequence s, int start, int before, int count);
	}

	public class AfterTextChangedEventArgs : EventArgs
	{
		internal AfterTextChangedEventArgs(IEditable editable) { Editable = editable; }
		public IEditable Editable { get; }
	}
	public class TextChangedEventArgs : EventArgs
	{
		internal TextChangedEventArgs(ICharSequence text) { Text = text; }
		public ICharSequence Text { get; }
	}

	// Text with spans; the spans are kept and change nothing of the text.
	public class SpannableString : Java.Lang.Object, ISpannable
	{
		private protected string text;
		internal readonly List<(Java.Lang.Object what, int start, int end)> Spans = new List<(Java.Lang.Object, int, int)>();
		public SpannableString(string source) { text = source ?? ""; }
		public int Length() => text.Length;
		public override string ToString() => text;
		public IEnumerator<char> GetEnumerator() => text.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => text.GetEnumerator();
		public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
		{
			if (start < 0 || end > text.Length || start > end) throw new IndexOutOfRangeException("setSpan (" + start + " ... " + end + ") ends beyond length " + text.Length);
			Spans.Add((what, start, end));
		}
	}

	// Built up by Append (here a SpannableString that grows).
	public class SpannableStringBuilder : SpannableString, IEditable
	{
		public SpannableStringBuilder() : base("") { }
		public SpannableStringBuilder Append(string text) { this.text += text; return this; }
		public void SetSpan(Java.Lang.Object what, int start, int end, int flags) => SetSpan(what, start, end, (SpanTypes)flags);
	}

	public class TextPaint : Graphics.Paint { }

	public class Html : Java.Lang.Object
	{
		// The text of the HTML: <br> and </p> become line breaks, other tags go, entities are decoded.
		public static ISpanned FromHtml(string source)
		{
			var s = Regex.Replace(source ?? "", @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase);
			return new SpannableString(WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", "")));
		}
	}
}

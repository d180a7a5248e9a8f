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
	public interface IEditable : ICharSequence, ISpannable
	{
		IEditable Append(string text);
		void Clear();
	}

	public interface ITextWatcher : IJavaObject
	{
		void AfterTextChanged(IEditable s);
		void BeforeTextChanged(ICharSequence s, int start, int count, int after);
		void OnTextChanged(ICharSequence s, int start, int before, int count);
	}

	public class AfterTextChangedEventArgs : EventArgs
	{
		public AfterTextChangedEventArgs(IEditable editable) { Editable = editable; }
		public IEditable Editable { get; }
	}
	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs(ICharSequence text, int start, int beforeCount, int afterCount) { Text = text; Start = start; BeforeCount = beforeCount; AfterCount = afterCount; }
		public ICharSequence Text { get; }
		public int Start { get; }
		public int BeforeCount { get; }
		public int AfterCount { get; }
	}

	// Text with spans; the spans are kept and change nothing of the text.
	public abstract class SpannedText : Java.Lang.Object, ISpannable
	{
		protected string text;
		public readonly List<(Java.Lang.Object what, int start, int end)> Spans = new List<(Java.Lang.Object, int, int)>();
		protected SpannedText(string text) { this.text = text ?? ""; }
		public char CharAt(int index) => text[index];
		public int Length() => text.Length;
		public ICharSequence SubSequenceFormatted(int start, int end) => new Java.Lang.String(text.Substring(start, end - start));
		public override string ToString() => text;
		public IEnumerator<char> GetEnumerator() => text.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => text.GetEnumerator();
		public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
		{
			if (start < 0 || end > text.Length || start > end) throw new IndexOutOfRangeException("setSpan (" + start + " ... " + end + ") ends beyond length " + text.Length);
			Spans.Add((what, start, end));
		}
	}

	public class SpannableString : SpannedText
	{
		public SpannableString(string source) : base(source) { }
	}

	public class SpannableStringBuilder : SpannedText, IEditable
	{
		public SpannableStringBuilder() : base("") { }
		public IEditable Append(string text) { this.text += text; return this; }
		public void Clear() { text = ""; Spans.Clear(); }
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

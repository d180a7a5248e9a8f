/*
 * Filters an adapter's items with a case-insensitive substring match on their titles and keeps the
 * first item ahead of the matches. PerformFiltering stores the match array in a field.
 * PublishResults, which Android's Filter calls after it, assigns that array to the adapter's
 * MatchList and triggers a redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Widget;
using Android.Views;

using Java.Lang;

namespace com.torrolix.mobile.droid
{
    public class TitleFilter : Filter
    {
        public TitleFilter(GenericListAdapter adapter)
        {
            _adapter = adapter;
        }

        protected GenericListAdapter _adapter;

        private ViewTag[] _pendingMatches;

        protected override FilterResults PerformFiltering(ICharSequence constraint)
        {
            FilterResults results = new FilterResults();
            // A null or empty constraint yields results with null Values, so PublishResults keeps
            // the current MatchList and only redraws.
            if (constraint == null || constraint.Length() == 0)
                return results;

            string searchFor = constraint.ToString().ToLower();

            List<ViewTag> list = new List<ViewTag>();
            // The first item is left out of matching and always added, so "ab" over Header, Cab,
            // Dog gives Header, Cab.
            var query = from i in _adapter.ListviewItems.Skip(1)
                        where i.Title.ToLower().IndexOf(searchFor) >= 0
                        select i;
                list.Add(_adapter.ListviewItems[0]);
                foreach (var item in query)
                    list.Add(item);

            _pendingMatches = list.ToArray();

            Java.Lang.Object[] b = new Java.Lang.Object[list.Count];
            for (int i = 0; i < list.Count; i++)
                b[i] = list[i];

            results.Values = b;
            results.Count = list.Count;

            return results;
        }

        protected override void PublishResults(ICharSequence constraint, FilterResults results)
        {
            if (results.Values != null)
                _adapter.MatchList = _pendingMatches;
            _adapter.NotifyDataSetChanged();
        }
    }
}

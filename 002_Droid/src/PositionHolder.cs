/*
 * Stores an integer position for each pair of pager index and item index in one static table
 * shared across the process. SetPosition overwrites an entry that already exists, and GetPosition
 * returns 0 for a pair that was never set.
 */
using System;
using System.Collections;
using Android.Widget;
using Android.Content;
using Android.Util;
using Android.Graphics.Drawables;
using Android.Views.Animations;
using Android.Views;
using Android.Media;

namespace com.torrolix.mobile.droid
{
    public static class PositionHolder
    {
        private static Hashtable _positions = new Hashtable();

        public static void SetPosition(int pos, int pagerIndex, int index)
        {
            string key = MakeKey(pagerIndex, index);
            if (_positions.ContainsKey(key))
                _positions[key] = pos;
            else
                _positions.Add(key, pos);
        }

        public static int GetPosition(int pagerIndex, int index)
        {
            string key = MakeKey(pagerIndex, index);
            if (_positions.ContainsKey(key))
                return (int)_positions[key];
            else
                return 0;
        }

        /// <summary>
        /// The dash keeps (1,23), which becomes "1-23", apart from (12,3), which becomes "12-3".
        /// </summary>
        private static string MakeKey(int pagerIndex, int index)
        {
            return String.Format("{0}-{1}", pagerIndex, index);
        }
    }
}

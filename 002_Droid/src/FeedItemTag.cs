/*
 * Plain mutable holder pairing an item's identity and expense data with how its title and icon are
 * shown; it has no logic of its own.
 */
using System;
using Android.Graphics;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.droid
{
    public class FeedItemTag
    {
        public bool IsChanged { get; set; }
        #region Suppress
        public int Identifier { get; set; }
        public object Tag { get; set; }
        public VerificationType Type { get; set; }
        public ExpenseRecord Record { get; set; }
        #endregion

        public Color TitleColor { get; set; }
        public string TitleExtra { get; set; }
        /// <summary>
        /// Nothing here picks between the resource icon and the URL icon.
        /// </summary>
        public int IconResource { get; set; }
        public string IconUrl { get; set; }
    }
}

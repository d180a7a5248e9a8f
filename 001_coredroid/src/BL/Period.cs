/*
 * Labelled pair of dates; nothing forces Date1 to come before Date2.
 */
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using System;

namespace com.torrolix.mobile.core.BL
{
    public class Period
    {
        public string Label { get; set; }
        public DateTime Date1 { get; set; }
        public DateTime Date2 { get; set; }

    }
}

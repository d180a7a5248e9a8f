/*
 * Holds one searchable entry read from JSON keys "id", "value" and "sortOrder". It derives from
 * Java.Lang.Object so instances can be handed to Android Java APIs, and its text is RealValue.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;
using System;
using Android.Content.PM;
using Android.Webkit;
using Java.IO;
using Android.Locations;
using Android.Graphics;
using Java.Util;
using com.torrolix.mobile.resources;
using RestSharp.Deserializers;
using Exception = System.Exception;
using String = System.String;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.core
{
    public class SearchItem : Java.Lang.Object
    {
        private string _id;
        private string _value;
        private int _sortOrder;
        private string _realValue;
        private object _tag;

        [JsonProperty("id")]
        public string Id { get => _id; set => _id = value; }

        [JsonProperty("value")]
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                // RealValue is filled only while it is empty, so the first non-empty Value sticks.
                // Example: Value "A" then Value "B" leaves RealValue "A".
                if (string.IsNullOrEmpty(RealValue))
                    RealValue = _value;
            }
        }
        public string RealValue { get => _realValue; set => _realValue = value; }

        [JsonProperty("sortOrder")]
        public int SortOrder { get => _sortOrder; set => _sortOrder = value; }

        public object Tag { get; set; }

        /// <summary>
        /// string.Format turns a null RealValue into an empty string, so this never returns null.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}", RealValue);
        }
    }
}

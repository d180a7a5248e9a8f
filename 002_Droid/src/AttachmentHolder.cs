/*
 * Groups the views, bitmap and Content item that belong to one attachment row so they can travel
 * together as a single object. It only stores references: each property is a plain get/set over
 * its own field, with no validation, copying or change notification, so whoever fills it decides
 * which values are set and keeps them consistent.
 */
using Android.Graphics.Drawables;
using Android.Runtime;
using com.torrolix.mobile.core.BL;
using Java.Lang;
using System;

namespace com.torrolix.mobile.droid
{
    /// <summary>
    /// Deriving from Java.Lang.Object lets an instance be handed to Android APIs that accept Java
    /// objects, such as a view's Tag.
    /// </summary>
    internal class AttachmentHolder : Java.Lang.Object
    {
        private Android.Views.View _rootView;
        public Android.Views.View RootView
        {
            get {
                return _rootView;
            }
            set {
                _rootView = value;            
            }
        }

        private Android.Widget.ImageView _imageVIew;
        public Android.Widget.ImageView ImageView
        {
            get
            {
                return _imageVIew;
            }
            set
            {
                _imageVIew = value;
            }
        }
        private Android.Graphics.Bitmap _bitmap;
        public Android.Graphics.Bitmap Bitmap
        {
            get
            {
                return _bitmap;
            }
            set
            {
                _bitmap = value;
            }
        }
        private Android.Widget.TextView _textView;
        public Android.Widget.TextView TextView
        {
            get
            {
                return _textView;
            }
            set
            {
                _textView = value;
            }
        }

        private Content _content;
        public Content Content
        {
            get
            {
                return _content;
            }
            set
            {
                _content = value;
            }
        }
    }
}

/*
 * Binds a list of notifications to recycled list rows, one row per position, read from a list the
 * caller can replace through Messages. GetView fills each row in turn: a highlight from the
 * caller's shared set of selected positions, header and description styled by whether the
 * notification is new, a creation date formatted with the current person's preferences, and an
 * icon that is either downloaded asynchronously or the default drawable. Because a recycled row
 * keeps whatever the previous notification left on it, each styled property is set on both
 * branches.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Widget;
using Android.Views;
using Java.Lang;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Notification = com.torrolix.mobile.core.BL.Notification;
using Person = com.torrolix.mobile.core.BL.Person;
 
namespace com.torrolix.mobile.droid
{ 
    public class MessageListAdapter : BaseAdapter<Notification>
    { 
        protected IList<Notification> _items;  
        protected Activity _context;  
        
        protected int _default_image_resid = Resource.Drawable.icon;
        protected const int DESCRIPTION_MAX_LENGTH = 100;
        /// <summary>
        /// Owned and filled by the caller and only read here, so a selection change shows once the
        /// row is bound again through GetView.
        /// </summary>
        protected HashSet<int> _selectedPositions;
        protected Color _my_color;
        protected Person _person;
        
        public MessageListAdapter(IList<Notification> messages, Activity context, HashSet<int> selectedPositions) 
        {  
            _items = messages;  
            _context = context;
            _selectedPositions = selectedPositions;
            _my_color = Color.Black; // Default color
            // The person is fetched once at construction, and its Preferences format the date in
            // every row after that.
            _person = CoreFacade.Instance.GetPerson();
        }
        
        /// <summary>
        /// Assigning a new list only swaps the reference; rows already on screen keep their old
        /// content until the list view asks the adapter again.
        /// </summary>
        public IList<Notification> Messages
        {
        	get{return _items;}
        	set{_items = value;}
        }
        
        public Color MyColor
        {
        	get{return _my_color;}
            set{_my_color = value;}
        }

        /// <summary>
        /// The position doubles as the id, so an id follows the slot, not the notification, once
        /// the list changes.
        /// </summary>
        public override long GetItemId(int position) { return position; }
        public override View GetView (int position, View convertView, ViewGroup parent) 
        {  
            Notification notification = _items[position];  
            View view = convertView;

            // Inflation happens only when no recycled view is offered; otherwise the old row is
            // reused and all its state is overwritten below.
            if (convertView == null) 
            {  
                view = _context.LayoutInflater.Inflate (Resource.Layout.InfositeRow, null);  
            }
            // The row carries its current position in Tag, reset on every bind because a recycled
            // view still holds the position it was last bound to.
            view.Tag = position;
            
            if (_selectedPositions.Contains(position))
            {
                view.SetBackgroundColor(_context.Resources.GetColor (Resource.Color.HighlightColor));
            }
            else
            {
                view.SetBackgroundColor(Color.Transparent);
            }
            
            TextView textView = view.FindViewById<TextView>(Resource.Id.InfositeRow_HeaderTextView);
            if (notification.Status == StatusType.NEW)
            {
                textView.SetTypeface(null, TypefaceStyle.BoldItalic);
            }
            else
            {
                textView.SetTypeface(null, TypefaceStyle.Normal);
            }
            textView.SetText(notification.Header, TextView.BufferType.Normal);
            if (Helpers.IsDarkMode())
            {
                textView.SetTextColor(_context.Resources.GetColor (Resource.Color.DarkGreyText));
            }

            textView = view.FindViewById<TextView>(Resource.Id.InfositeRow_DescriptionTextView);
            if (notification.Status == StatusType.NEW)
            {
                textView.SetTypeface(null, TypefaceStyle.Italic);
            }
            else
            {
                textView.SetTypeface(null, TypefaceStyle.Normal);
            }
            if (Helpers.IsDarkMode())
            {
                textView.SetTextColor(_context.Resources.GetColor (Resource.Color.LightBlue));
            }
            
            // limit lenght to max no of characters
            string description = notification.Text;
            // Text longer than 100 characters is cut to its first 100 and given "...", so a
            // 130-character text becomes 103 characters; a text of exactly 100 stays as it is.
            if (description.Length > DESCRIPTION_MAX_LENGTH)
            {
                description = notification.Text.Substring(0, DESCRIPTION_MAX_LENGTH); 
                description += "...";
            }
            textView.SetText(description, TextView.BufferType.Normal);

            textView = view.FindViewById(Resource.Id.InfositeRow_DateTextView) as TextView;
            textView.SetText(Helpers.FormatDateTime(notification.DateCreated, _person.Preferences), TextView.BufferType.Normal);
            // MyColor defaults to black from the constructor unless the caller sets it before rows
            // are bound.
            textView.SetTextColor(_my_color);
			                
            // Load icon
            ProgressBar progressBar = view.FindViewById(Resource.Id.Row_ProgressBar) as ProgressBar;
            progressBar.Visibility = ViewStates.Visible;
            ImageView icon = view.FindViewById<ImageView>(Resource.Id.Row_IconImageView);
            // The old bitmap is cleared and the progress bar shown first, so a recycled row never
            // shows the previous notification's icon while the new one downloads.
            icon.SetImageBitmap(null);
            if (notification.IconUrl != null)
            {
			    Helpers.BeginDownloadingImageAsync(notification.IconUrl, icon, true, progressBar);
            }
            else
            {
                progressBar.Visibility = ViewStates.Gone;
                icon.SetImageResource(_default_image_resid);
            }
            
            return view;  
        }  
        
        public override int Count 
        {  
            get
            {
            	Utilities.WriteLine("MessageListAdapter has {0} items", _items.Count);
            	// Each read of Count also writes the item count to the log.
            	return _items.Count();
        	}
        }
        
        public override Notification this[int index]  
        {  
            get { return _items[index]; }  
        }  
    }  
} 

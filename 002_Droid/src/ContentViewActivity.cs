/*
 * Shows every content item that has data as a vertically stacked image and lets the user share any
 * of them. OnCreate decodes each item's base64 data into a bitmap, adds an ImageView for it to the
 * entries layout, and attaches the item to the view's Tag. A click decodes the same data again,
 * turns it into a content Uri and opens a chooser for an image/jpeg send intent.
 */
using System;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.App;
using com.torrolix.mobile.core;
using Java.Lang;
using com.torrolix.mobile.core.BL;
using Android.Content;
using System.Text;
using Android.Runtime;
using com.torrolix.mobile.resources;
using File = Java.IO.File;

namespace com.torrolix.mobile.droid
{
	[Activity (Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon", ScreenOrientation = Android.Content.PM.ScreenOrientation.SensorPortrait)]			
	public class ContentViewActivity : Activity
	{
		protected override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.image_content_view);

			LinearLayout entries = FindViewById<LinearLayout>(Resource.Id.entries);

			foreach (Content content in CoreFacade.Instance.GetContentWithData())
			{
				ImageView imageView = new ImageView(this);

				// View.Tag only accepts a Java object, so the Content is wrapped in a
				// ContentHolder; the click handler reads it back from the sender.
				imageView.Tag = new ContentHolder { Content = content };

				Android.Graphics.Bitmap image = new BitmapConverter(0, 0, "").Convert(System.Convert.FromBase64String(content.Data));
				imageView.SetImageBitmap(image);
				entries.AddView(imageView);

				imageView.Click += (object sender, System.EventArgs e) =>
				{
					ContentHolder containerHolder = (sender as ImageView).Tag as ContentHolder;
					Content containerContent = containerHolder.Content;

					// The data is decoded from base64 a second time at click time, and the fixed
					// name "content.jpg" is passed for every item shared.
					Android.Net.Uri uri = new LocalContentUriConverter("content.jpg").Convert(System.Convert.FromBase64String(containerContent.Data));

					Intent share = new Intent();
					share.SetAction(Android.Content.Intent.ActionSend);
					share.PutExtra(Android.Content.Intent.ExtraStream, (IParcelable) uri);
					share.SetType("image/jpeg");

					StartActivity(Android.Content.Intent.CreateChooser(share, StringResourceAccessor.GetString("COMPLETE_ACTION_USING", null)));
				};
			}
		}

		/// <summary>
		/// Extends Java.Lang.Object only so that a managed Content can be stored in an Android
		/// view's Tag.
		/// </summary>
		private class ContentHolder : Java.Lang.Object
		{
			private Content _content;

			public Content Content { get { return _content; } set { _content = value; } }
		}
	}
}

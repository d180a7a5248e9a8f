/*
 * Posts Android system notifications for four kinds of incoming events and registers notification
 * channels. Each public Create…Notification wrapper passes a kind to the private dispatcher. When
 * LoginActivity is alive, the dispatcher raises an in-app event on the Application. Otherwise it
 * raises a per-kind counter kept on the Application, builds a title and calls the public builder
 * overload. That overload puts the bundle in a one-shot pending intent for the given activity and
 * posts it under an id that also serves as the channel id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.Content;
using Android.App;
using Android.Support.V4.App;
using Android.OS;
using Android.Util;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;
using Android.Content.PM;

namespace com.torrolix.mobile.droid
{
    public static class Notifications
    {
        /// <summary>
        /// Incremented by both notification builders each time they run.
        /// </summary>
        private static int counter = 0;

        /// <summary>
        /// Selects which branch of the dispatcher runs; no wrapper here passes NONE, and NONE
        /// matches no branch.
        /// </summary>
        private enum TypeInProgress
        {
            NONE = 0,
            RECEIPT = 1,
            MESSAGE = 2,
            OFFER = 3,
            EXPENSE = 4
        }

        public static void CreateReceiptNotification(Context context, string message, Bundle parameters)
        {
            CreateNotification(context, message, parameters, TypeInProgress.RECEIPT);
        }

        public static void CreateExpenseNotification(Context context, string message, Bundle parameters)
        {
            CreateNotification(context, message, parameters, TypeInProgress.EXPENSE);
        }

        public static void CreateOfferNotification(Context context, string message, Bundle parameters)
        {
            CreateNotification(context, message, parameters, TypeInProgress.OFFER);
        }

        public static void CreateMessageNotification(Context context, string message, Bundle parameters)
        {
            CreateNotification(context, message, parameters, TypeInProgress.MESSAGE);
        }

        /// <summary>
        /// Each if tests a different kind, so at most one branch runs, and title is only assigned
        /// and used inside the else branch that builds a notification.
        /// </summary>
        private static void CreateNotification(Context context, string message, Bundle parameters, TypeInProgress tip)
        {
            Application application = context.ApplicationContext as Application;
            Utilities.WriteLine("Type in progress: {0}", tip.ToString());

            string title;
            if (tip == TypeInProgress.RECEIPT)
            {
                // While LoginActivity is alive, listeners get an event so they can refresh; no
                // system notification is posted and the receipt counter is left unchanged.
                if (application.IsActivityAlive(typeof(LoginActivity)))
                {
                    // Need to notify all relevant so they can refresh
                    Application.NewReceiptEventArgs eventArgs = new Application.NewReceiptEventArgs();
                    application.NotifyNewReceiptNotification(eventArgs);
                }
                else
                {
                    // The counter lives on the Application, so it keeps growing across calls until
                    // it is reset elsewhere; for example, a third receipt while the app is closed
                    // gives "3 " plus the plural string, while the first gives the singular
                    // string.
                    application.CurrentReceiptCount++;
                    if (application.CurrentReceiptCount > 1)
                        title = $"{application.CurrentReceiptCount} " + StringResourceAccessor.GetString("NEW_RECEIPTS_AVAILABLE");
                    else
                        title = StringResourceAccessor.GetString("NEW_RECEIPT_AVAILABLE");

                    // Receipts always use request code and notification id 1, so each new receipt
                    // replaces the previous notification and its title shows the running count;
                    // the badge number comes from the person's new-receipt count.
                    CreateNotification(context, title, message, parameters, 1, 1, typeof(LoginActivity), CoreFacade.Instance.Person.NewReceiptCount);
                }
            }

            if (tip == TypeInProgress.EXPENSE)
            {
                if (application.IsActivityAlive(typeof(LoginActivity)))
                {
                    // Need to notify all relevant so they can refresh
                    Application.NewExpenseEventArgs eventArgs = new Application.NewExpenseEventArgs();
                    application.NotifyNewExpenseNotification(eventArgs);
                }
                else
                {
                    // Expenses keep no counter, so the title is always the singular string, and
                    // the badge number passed below is 0.
                    title = StringResourceAccessor.GetString("NEW_EXPENSE_AVAILABLE");

                    CreateNotification(context, title, message, parameters, 4, 4, typeof(LoginActivity), 0);
                }
            }

            if (tip == TypeInProgress.MESSAGE)
            {
                // IsActivityAlive is queried again on the next line, so the logged value and the
                // branch taken come from separate calls.
                Utilities.WriteLine("App is alive: {0}", application.IsActivityAlive(typeof(LoginActivity)).ToString());

                if (application.IsActivityAlive(typeof(LoginActivity)))
                {
                    // Need to notify all relevant so they can refresh
                    Application.NewMessageEventArgs eventArgs = new Application.NewMessageEventArgs();
                    application.NotifyNewMessageNotification(eventArgs);
                }
                else
                {
                    application.CurrentMessageCount++;
                    if (application.CurrentMessageCount > 1)
                        title = $"{application.CurrentMessageCount} " + StringResourceAccessor.GetString("NEW_MESSAGES_AVAILABLE");
                    else
                        title = StringResourceAccessor.GetString("NEW_MESSAGE_AVAILABLE");

                    // Messages use id 3 and take the badge number from the person's
                    // new-notification count.
                    CreateNotification(context, title, message, parameters, 3, 3, typeof(LoginActivity), CoreFacade.Instance.Person.NewNotificationCount);
                }
            }

            if (tip == TypeInProgress.OFFER)
            {
                if (application.IsActivityAlive(typeof(LoginActivity)))
                {
                    // Need to notify all relevant so they can refresh
                    Application.NewOfferEventArgs eventArgs = new Application.NewOfferEventArgs();
                    application.NotifyNewOfferNotification(eventArgs);
                }
                else
                {
                    application.CurrentOfferCount++;
                    if (application.CurrentOfferCount > 1)
                        title = $"{application.CurrentOfferCount} " + StringResourceAccessor.GetString("NEW_OFFERS_AVAILABLE");
                    else
                        title = StringResourceAccessor.GetString("NEW_OFFER_AVAILABLE");

                    // Offers use id 2 and take the badge number from the person's new-offer count.
                    CreateNotification(context, title, message, parameters, 2, 2, typeof(LoginActivity), CoreFacade.Instance.Person.NewOfferCount);
                }
            }
        }

        /// <summary>
        /// reqid is the pending-intent request code, notid is both the notification id and the
        /// channel id as a string, and number is shown as the notification's badge count.
        /// </summary>
        public static void CreateNotification(Context context, string title, string message, Bundle parameters, int reqid, int notid, Type activity, int number)
        {
            Utilities.WriteLine("CreateNotification called with channel {0} - {1} - {2}", notid.ToString(), reqid, number);

            Intent resultIntent = new Intent(context.ApplicationContext, activity);
            resultIntent.SetFlags(ActivityFlags.IncludeStoppedPackages);
            // The extras are copied onto the intent so the activity opened by a tap receives the
            // caller's parameters.
            resultIntent.PutExtras(parameters);

            ++counter;
            //create the notification service and send the intent you wish to invoke when the notification is tapped
            NotificationManager notificationManager = (NotificationManager)context.GetSystemService(Context.NotificationService);
            // UpdateCurrent swaps in the newest extras when a pending intent with the same request
            // code already exists, and OneShot lets it fire only once.
            PendingIntent resultPendingIntent = PendingIntent.GetActivity(context.ApplicationContext, reqid, resultIntent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent);

            //create the notification and pass in the intent to invoke when the message is tapped
            NotificationCompat.Builder NBuilder = new NotificationCompat.Builder(context.ApplicationContext);
            
            NBuilder.SetSmallIcon(Resource.Drawable.icon)
                .SetContentTitle(title)
                .SetContentText(message == null ? "" : message)
                .SetNumber(number)
                .SetVisibility(NotificationCompat.VisibilityPublic);

            // On API 26 and later the system only shows the notification if a channel with this id
            // has been created.
            NBuilder.SetChannelId(notid.ToString());

            //set the tapped notification result intent
            NBuilder.SetContentIntent(resultPendingIntent);

            //build the notification
            Notification notification = NBuilder.Build();

            // AutoCancel removes the notification when the user taps it.
            notification.Flags |= NotificationFlags.AutoCancel;

            // Posting again with the same notid replaces the notification already shown under that
            // id.
            notificationManager.Notify(notid, notification);
        }

        /// <summary>
        /// Builds the ongoing notification for a foreground service and returns it without posting
        /// it; no content intent is set.
        /// </summary>
        public static Notification CreateForgroundServiceNotificationItem(Context context)
        {
            ++counter;

            NotificationCompat.Builder NBuilder = new NotificationCompat.Builder(context.ApplicationContext);

            NBuilder.SetSmallIcon(Resource.Drawable.icon)
                .SetContentTitle(Application.TheApplication.AppName)
                .SetContentText(StringResourceAccessor.GetString("INIT_PUSH_MESSAGE"))
                .SetCategory(NotificationCompat.CategoryService)            
                .SetVisibility(64);

            // The channel id uses the same string form as the other channels, the enum value cast
            // to int and then to text.
            NBuilder.SetChannelId(((int)NotificationChannelID.Service_ID).ToString());

            //build the notification
            Notification notification = NBuilder.Build();
            // The ForegroundService flag is ORed into the flags that Build already set.
            notification.Flags = notification.Flags |= NotificationFlags.ForegroundService;

            return notification;
        }

        public static void CreateNotificationChannels(Context context)
        {
            // NotificationChannel and CreateNotificationChannels exist only from API 26, so older
            // devices return before using them.
            if ((int)Android.OS.Build.VERSION.SdkInt < 26)
                return;

            NotificationManager notificationManager = (NotificationManager)context.GetSystemService(Context.NotificationService);
            Utilities.WriteLine("Creating channel for expense messages {0}", ((int)NotificationChannelID.Expense_ID).ToString());
            // Channel ids are the enum values as strings and must equal the notid strings passed
            // to the builder for those notifications to appear.
            NotificationChannel expenseChannel = new NotificationChannel(((int)NotificationChannelID.Expense_ID).ToString(),
                                                                          StringResourceAccessor.GetString("NEW_EXPENSE_AVAILABLE_CHANNEL_NAME"),
                                                                          NotificationImportance.Default);

            Utilities.WriteLine("Creating channel for messages {0}", ((int)NotificationChannelID.NewMessageNotification_ID).ToString());
            NotificationChannel messageChannel = new NotificationChannel(((int)NotificationChannelID.NewMessageNotification_ID).ToString(),
                                                                          StringResourceAccessor.GetString("NEW_MESSAGE_AVAILABLE_CHANNEL_NAME"),
                                                                          NotificationImportance.Default);
            // Registering a channel id that already exists does not create a duplicate, so calling
            // this at each start is harmless.
            notificationManager.CreateNotificationChannels(new List<NotificationChannel>()
            {
                messageChannel,
                expenseChannel
            });
        }
    }
}

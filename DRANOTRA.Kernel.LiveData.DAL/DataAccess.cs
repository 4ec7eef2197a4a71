/*
 * Stores and reads per-device sign-in records, periodic usage and message counts, and user photos
 * through a LINQ to SQL data context. Most operations come in pairs: one takes a caller's context,
 * and the other opens a new context, calls the first and disposes the context when it returns.
 * Every writer queues its insert, edit or delete and then calls SubmitChanges before returning, so
 * on a shared context it also commits anything else already pending. Rows are found by SIP URI or
 * ticket, and lookups that use Single() throw when more than one row matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRANOTRA.Common.Configuration.DataContracts;
using DRANOTRA.Kernel.Common.Log;

namespace DRANOTRA.Kernel.LiveData.DAL
{
    public static class DataAccess
    {
        private static readonly log4net.ILog log = LogManagerWrapper.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Upserts the sign-in row keyed by SIP URI, device id and device type. On an existing row
        /// the ticket, callback URI and device version change to the new sign-in's.
        /// </summary>
        public static void SignInUser(DBDataContext ctx, string sipUri, string deviceId, DeviceType deviceType, 
                                      string ticket, string callbackUri,string deviceVersion)
        {
            // The query is deferred and runs at Any() and again at each Single(). The device type
            // is compared as the enum's name string, so stored rows must hold exactly what
            // ToString() produced when they were inserted.
            var items = ctx.SignInInfos.Where(signInInfo => signInInfo.SipUri == sipUri && signInInfo.DeviceId == deviceId && 
                                              signInInfo.DeviceType == deviceType.ToString());
            if (items.Any())
            {
                // Each Single() call runs the query again; the context's identity map hands back
                // the same tracked entity each time, so all assignments land on one row.
                items.Single().Ticket = ticket;
                items.Single().CallbackUri = callbackUri;
                items.Single().DeviceVersion = deviceVersion;
            }
            else
                ctx.SignInInfos.InsertOnSubmit(new SignInInfo
                    {
                        SipUri = sipUri,
                        DeviceId = deviceId,
                        DeviceType = deviceType.ToString(),
                        Ticket = ticket,
                        CallbackUri = callbackUri,
                        DeviceVersion = deviceVersion
                    });
            // Commits either the update or the insert; a duplicate sign-in for the same key
            // therefore refreshes one row instead of adding a second.
            ctx.SubmitChanges();
        }

        public static void SignInUser(string sipUri, string deviceId, DeviceType deviceType, 
                                      string ticket, string callbackUri,string deviceVersion)
        {
            log.DebugFormat("Sign in {0}", sipUri);
            using (var ctx = new DBDataContext())
            {
                SignInUser(ctx, sipUri, deviceId, deviceType, ticket, callbackUri, deviceVersion);
            }
        }


        public static IEnumerable<SignInInfo> GetUserSignInInfo(DBDataContext ctx, string sipUri)
        {
            // Returns an unexecuted query, so the caller must enumerate it while ctx is still
            // open.
            return ctx.SignInInfos.Where(signInInfo => signInInfo.SipUri == sipUri);
        }

        public static SignInInfo[] GetUserSignInInfo(string sipUri)
        {
            log.DebugFormat("Get signin Info for  {0}", sipUri);
            using (var ctx = new DBDataContext())
            {
                // ToArray() runs the query inside the using block; returning the deferred query
                // would leave it bound to a disposed context.
                return GetUserSignInInfo(ctx, sipUri).ToArray();
            }
        }

        public static string GetChannelUri(DBDataContext ctx, string ticketId)
        {
            // Rows whose callback URI is null are skipped, so a ticket whose row has no callback
            // yields null, as does an unknown ticket. Single() throws if two rows with callbacks
            // share the ticket.
            var items = ctx.SignInInfos.Where(channel => channel.Ticket == ticketId && channel.CallbackUri != null);
            return items.Any() ? items.Single().CallbackUri : null;
        }

        public static string GetChannelUri(string ticketId)
        {
            using (var ctx = new DBDataContext())
            {
                return GetChannelUri(ctx, ticketId);
            }
        }

        public static void UpdateSignInInfo(DBDataContext ctx, string ticket, string callbackUri)
        {
            var items = ctx.SignInInfos.Where(signInInfo => signInInfo.Ticket == ticket);
            // When no row has the ticket nothing is changed, but SubmitChanges still runs and
            // flushes other pending changes on ctx.
            if (items.Any()) items.Single().CallbackUri = callbackUri;
            ctx.SubmitChanges(); 
        }

        public static void UpdateSignInInfo(string ticket, string callbackUri)
        {
            using (var ctx = new DBDataContext())
            {
                UpdateSignInInfo(ctx, ticket, callbackUri);
            }
        }

       public static void SignOutUser(DBDataContext ctx, string ticket)
        {
           // Matches every row with this ticket, so zero, one or several rows are deleted; an
           // unknown ticket leaves the table unchanged.
           var signout = ctx.SignInInfos.Where(signInInfo => signInInfo.Ticket == ticket);
           ctx.SignInInfos.DeleteAllOnSubmit(signout);
           ctx.SubmitChanges(); 
        }

        public static void SignOutUser(string ticket)
        {
            log.Debug("Sign out");
            using (var ctx = new DBDataContext())
            {
                SignOutUser(ctx, ticket);
            }
        }

        public static void UpdateUserStats(int wp7, int iphone, int ipad, int android)
        {
            using (var ctx = new DBDataContext())
            {
                UpdateUserStats(ctx, wp7, iphone, ipad, android);
            }
        }

        public static void UpdateUserStats(DBDataContext ctx, int wp7, int iphone, int ipad, int android)
        {
            // Each call appends a new snapshot row rather than updating one, so the table keeps a
            // history keyed by UTC time.
            ctx.UserStats.InsertOnSubmit(new UserStat
            {
                WP7 = wp7,
                IPhone = iphone,
                Ipad = ipad,
                Android = android,
                TimeStamp = DateTime.Now.ToUniversalTime()
            });
            ctx.SubmitChanges(); 
        }

        public static void UpdateMessagesStats(int sent, int received, int cvw)
        {
            using (var ctx = new DBDataContext())
            {
                UpdateMessagesStats(ctx, sent, received, cvw);
            }
        }

        public static void UpdateMessagesStats(DBDataContext ctx, int sent, int received, int cvw)
        {
            // Like the user statistics, this adds one timestamped row per call; the counts are
            // stored as given.
            ctx.MessageStats.InsertOnSubmit(new MessageStat
            {
                Timestamp = DateTime.Now.ToUniversalTime(), 
                MessagesSent = sent,
                MessagesReceived = received,
                NumberOfCallViaWork = cvw
            });
            ctx.SubmitChanges(); 
        }

        public static void SetUserImage(DBDataContext ctx, string sipUri, byte[] image)
        {
            var items = ctx.UserPhotos.Where(photo => photo.SipUri == sipUri);
            // Only the small picture changes on an existing row, so a stored large picture is
            // kept. A new row gets no large picture, so it stays null.
            if(items.Any()) items.Single().Picture = image;
            else ctx.UserPhotos.InsertOnSubmit(new UserPhoto {SipUri = sipUri, Picture = image});
            ctx.SubmitChanges(); 
        }

        public static void SetUserImage(string sipUri, byte[] image)
        {
            log.DebugFormat("Set image for {0}", sipUri);
            using (var ctx = new DBDataContext())
            {
                SetUserImage(ctx, sipUri, image);
            }
        }

        public static void SetLargeImage(DBDataContext ctx, string sipUri, byte[] largeImage)
        {
            var items = ctx.UserPhotos.Where(largePhoto => largePhoto.SipUri == sipUri);
            // Mirrors SetUserImage: an existing row keeps its small picture, and a new row is
            // created with only the large one.
            if (items.Any()) items.Single().LargePicture = largeImage;
            else ctx.UserPhotos.InsertOnSubmit(new UserPhoto {SipUri = sipUri, LargePicture = largeImage});
            ctx.SubmitChanges(); 
        }


        public static void SetLargeImage(string sipUri, byte[] largeImage)
        {
            log.DebugFormat("Set large image for {0}", sipUri);
            using (var ctx = new DBDataContext())
            {
                SetLargeImage(ctx, sipUri, largeImage);
            }
        }

        public static byte[] GetUserImage(DBDataContext ctx, string sipUri)
        {
            var photo = ctx.UserPhotos.Where(x => x.SipUri == sipUri);
            // First() tolerates duplicate rows for a SIP URI, unlike the Single() used by the
            // setters. ToArray() copies the stored binary value into a plain byte array, and an
            // unknown SIP URI gives null.
            return photo.Any() ? photo.First().Picture.ToArray() : null;
        }

        public static byte[] GetUserImage(string sipUri)
        {
            log.DebugFormat("Get image for {0}", sipUri);
            using (var ctx = new DBDataContext())
            {
                return GetUserImage(ctx, sipUri);
            }
        }

        public static byte[] GetLargeUserImage(DBDataContext ctx, string sipUri)
        {
            var photos = ctx.UserPhotos.Where(photo => photo.SipUri == sipUri);
            if (!photos.Any()) return null;
            // A row made only by SetUserImage has no large picture, so that case returns null. For
            // example, after SetUserImage("x", img) alone, this method finds the row, reads a null
            // LargePicture and returns null.
            var picture = photos.First().LargePicture;
            return picture != null ? picture.ToArray() : null;
        }

        public static byte[] GetLargeUserImage(string sipUri)
        {
            log.DebugFormat("Get large image for {0}", sipUri);
            using (var ctx = new DBDataContext())
            {
                return GetLargeUserImage(ctx, sipUri);
            }
        }
    }
}

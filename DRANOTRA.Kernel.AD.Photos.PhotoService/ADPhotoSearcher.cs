/*
 * Copies the thumbnail photos of enabled Active Directory users to a remote picture service over a
 * WCF net.tcp channel, in a small 50x50 and a large 100x100 version. CreatePhotos first calls
 * CheckNoPic, which asks the service for the image stored under the fixed nopic SIP address and,
 * when none comes back, builds one from NoPic.jpg through CreatePic. It then walks every enabled
 * user principal and reads thumbnailphoto and msRTCSIP-PrimaryUserAddress from the directory entry
 * behind it. For users with both, it sends one image through InsertIntoDatabase and one through
 * InsertLargeImageIntoDatabase, scaling only when the photo exceeds the target size. Each upload
 * builds its own channel factory from the PictureServer and PicturePort app settings, then closes
 * or aborts it.
 */
using System;
using System.Configuration;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using System.ServiceModel;

using log4net;
using DRANOTRA.Kernel.Common.Log;
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;

namespace DRANOTRA.Kernel.AD.Photos.PhotoService
{
    class ADPhotoSearcher
    {
        /// <summary>
        /// Shared logger for the debug counts and for upload failures.
        /// </summary>
        private static readonly log4net.ILog log = LogManagerWrapper.GetLogger(typeof(ADPhotoSearcher));

        /// <summary>
        /// Runs CheckNoPic before touching the directory, so a failing nopic check or an
        /// unreachable service ends the pass before any user is read. Any exception, from the
        /// check, the directory or an upload, goes to the caller, so one failed upload skips every
        /// user after it.
        /// </summary>
        internal static void CreatePhotos()
        {
            try
            {
                ADPhotoSearcher.CheckNoPic();
                
                PrincipalContext domainContext = new PrincipalContext(ContextType.Domain);
                // The UserPrincipal serves as a query-by-example filter: SamAccountName "*"
                // matches any account name and Enabled true limits the search to enabled accounts.
                using (UserPrincipal up = new UserPrincipal(domainContext))
                {
                    up.SamAccountName = "*";
                    up.Enabled = true;

                    PrincipalSearcher searcher = new PrincipalSearcher();
                    searcher.QueryFilter = up;

                    PrincipalSearchResult<Principal> result = searcher.FindAll();
                    
                    log.DebugFormat("Searching AD returned {0} results (enumerating for photos)", result.Count());

                    // photoCount counts users with a thumbnailphoto value. urlCount counts only
                    // those whose small image was also sent, because it is raised only in the
                    // 50x50 branches.
                    int photoCount = 0;
                    int urlCount = 0;
                    foreach (Principal res in result)
                    {
                        UserPrincipal user = res as UserPrincipal;


                        // The photo and SIP attributes are read through the underlying
                        // DirectoryEntry because UserPrincipal has no properties for them.
                        DirectoryEntry dEntry = user.GetUnderlyingObject() as DirectoryEntry;

                        if (dEntry.Properties["thumbnailphoto"].Count > 0)
                        {
                            photoCount++;
                            // Only the first value of the attribute is used.
                            byte[] photo = (byte[])dEntry.Properties["thumbnailphoto"][0];
                            if (photo != null)
                            {
                                #region resizing
                                
                                // The decoded width and height decide, separately for each target
                                // size, whether to scale or to send the photo as it is.
                                Image actual = new Bitmap(new MemoryStream(photo));

                              

                                //Create a new bmp to draw onto of the correct size
                                Image image50 = new Bitmap(50, 50);

                                Image image100 = new Bitmap(100, 100);
                                
                                //Copy the image into a usable bitmap
                                if (actual.Width > 50 || actual.Height > 50)
                                {
                                    // Scaling happens when either side exceeds 50, and the photo
                                    // is drawn to fill the whole square, so the aspect ratio is
                                    // not kept. For example, a 96x72 photo becomes 50x50, squeezed
                                    // more horizontally than vertically.
                                    using (Graphics dest = Graphics.FromImage(image50))
                                    {
                                        dest.SmoothingMode = SmoothingMode.HighQuality;
                                        dest.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                        dest.PixelOffsetMode = PixelOffsetMode.HighQuality;

                                        dest.DrawImage(actual, 0, 0, 50, 50);
                                    }



                                    // The SIP address is the key the image is stored under. A user
                                    // without one counts toward photoCount, but nothing is
                                    // uploaded for them.
                                    if (dEntry.Properties["msRTCSIP-PrimaryUserAddress"].Count > 0)
                                    {
                                        urlCount++;
                                        InsertIntoDatabase(
                                            dEntry.Properties["msRTCSIP-PrimaryUserAddress"][0].ToString(),
                                            image50);
                                    }
                                }
                                else
                                {
                                    // A photo no larger than 50x50 is decoded again and sent at
                                    // its own size. For example, a 48x48 photo is stored as 48x48
                                    // in the small slot.
                                    Image temp = new Bitmap(new MemoryStream(photo));

                                    if (dEntry.Properties["msRTCSIP-PrimaryUserAddress"].Count > 0)
                                    {
                                        urlCount++;
                                        InsertIntoDatabase(
                                            dEntry.Properties["msRTCSIP-PrimaryUserAddress"][0].ToString(),
                                            temp);
                                    }
                                    temp.Dispose();
                                }

                                // The same test is applied at 100. For example, an 80x80 photo
                                // gets a scaled 50x50 small image and its unscaled 80x80 as the
                                // large one.
                                if (actual.Width > 100 || actual.Height > 100)
                                {
                                    using (Graphics dest = Graphics.FromImage(image100))
                                    {
                                        dest.SmoothingMode = SmoothingMode.HighQuality;
                                        dest.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                        dest.PixelOffsetMode = PixelOffsetMode.HighQuality;

                                        dest.DrawImage(actual, 0, 0, 100, 100);
                                    }

                                    // The large upload does not change urlCount.
                                    if (dEntry.Properties["msRTCSIP-PrimaryUserAddress"].Count > 0)
                                        InsertLargeImageIntoDatabase(
                                            dEntry.Properties["msRTCSIP-PrimaryUserAddress"][0].ToString(),
                                            image100);
                                }
                                else
                                {
                                    Image temp = new Bitmap(new MemoryStream(photo));

                                    if (dEntry.Properties["msRTCSIP-PrimaryUserAddress"].Count > 0)
                                        ADPhotoSearcher.InsertLargeImageIntoDatabase(dEntry.Properties["msRTCSIP-PrimaryUserAddress"][0].ToString(), temp);
                                    temp.Dispose();
                                }
                                actual.Dispose();
                                image50.Dispose();
                                image100.Dispose();
                                #endregion
                            }
                        }
                    }
                    // The total comes from enumerating the search result again.
                    log.DebugFormat("{0} users found. {1} with photos and {2} with SipUri", result.Count(), photoCount, urlCount);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

         /// <summary>
         /// Asks the service for the photo under the nopic SIP address, and calls CreatePic only
         /// when the reply is null. An empty array counts as present. The CreatePic call comes
         /// after the finally block, so the lookup factory is closed or aborted before CreatePic
         /// opens its own factories.
         /// </summary>
         private static void CheckNoPic()
        {
            IPictureService proxy = null;
            ChannelFactory<IPictureService> factory = null;
            bool create = false;
            try
            {
                string connectionStr = "net.tcp://" + ConfigurationManager.AppSettings["PictureServer"] + ":" + 
                        ConfigurationManager.AppSettings["PicturePort"] + "/livedatapicture";


                factory = new ChannelFactory<IPictureService>(new NetTcpBinding(),
                                                                                              new EndpointAddress(new Uri(connectionStr), new SpnEndpointIdentity(string.Empty))
                    );
                proxy = factory.CreateChannel();

                byte[] img = proxy.GetUserPhoto("sip:nopic@domain.com");

                if (img == null)//no pic
                {
                    create = true;

                }
            }
            catch (Exception e)
            {
                // On failure the finally block still releases the factory, and create stays false,
                // so CreatePic is skipped.
                throw e;
            }
            finally
            {
                // The factory is closed with its channel; when the channel faulted (Close would
                // throw) or was never made, the factory is aborted instead.
                if (proxy != null && ((ICommunicationObject)proxy).State != CommunicationState.Faulted)
                                factory.Close();
                else if (factory != null)
                                factory.Abort();
            }

            if(create)  
                ADPhotoSearcher.CreatePic();
         
        }
         /// <summary>
         /// Loads NoPic.jpg from the folder of the executing assembly and stores it under the nopic
         /// address in both sizes. Unlike user photos, it is always redrawn to 50x50 and 100x100
         /// whatever its size, so a small source is enlarged.
         /// </summary>
         private static void CreatePic()
         {
             string DirectoryPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
             DirectoryPath = System.IO.Path.GetDirectoryName(DirectoryPath);
             // The relative file name resolves against the current directory. This call changes
             // that directory for the whole process, and it stays changed after the method
             // returns.
             Directory.SetCurrentDirectory(DirectoryPath);
             Image NoPic = Image.FromFile(@"NoPic.jpg");

             Image NoPic50 = new Bitmap(50, 50);

             using (Graphics dest = Graphics.FromImage(NoPic50))
             {
                 dest.SmoothingMode = SmoothingMode.HighQuality;
                 dest.InterpolationMode = InterpolationMode.HighQualityBicubic;
                 dest.PixelOffsetMode = PixelOffsetMode.HighQuality;

                 dest.DrawImage(NoPic, 0, 0, 50, 50);
             }



             InsertIntoDatabase(
                 "sip:nopic@domain.com",
                 NoPic50);

             Image NoPic100 = new Bitmap(100, 100);

             using (Graphics dest = Graphics.FromImage(NoPic100))
             {
                 dest.SmoothingMode = SmoothingMode.HighQuality;
                 dest.InterpolationMode = InterpolationMode.HighQualityBicubic;
                 dest.PixelOffsetMode = PixelOffsetMode.HighQuality;

                 dest.DrawImage(NoPic, 0, 0, 100, 100);
             }



             InsertLargeImageIntoDatabase(
                 "sip:nopic@domain.com",
                 NoPic100);
             NoPic.Dispose();
             NoPic50.Dispose();
             NoPic100.Dispose();
         }



        /// <summary>
        /// Encodes the image as JPEG, sends the bytes with SetUserPhoto under the given SIP
        /// address, and logs any failure with that address before rethrowing. Each call opens and
        /// releases its own factory.
        /// </summary>
        private static void InsertIntoDatabase(string userSip, Image img)
        {
            IPictureService proxy = null;
            ChannelFactory<IPictureService> factory = null;

            try
            {
                MemoryStream tmpStream = new MemoryStream();
                // Every image is encoded as JPEG here, including unscaled thumbnails, whatever
                // format they arrived in.
                img.Save(tmpStream, ImageFormat.Jpeg);

                byte[] result = tmpStream.ToArray();
                tmpStream.Dispose();
                string connectionStr = "net.tcp://" + ConfigurationManager.AppSettings["PictureServer"] + ":" +
                        ConfigurationManager.AppSettings["PicturePort"] + "/livedatapicture";


                factory = new ChannelFactory<IPictureService>(new NetTcpBinding(),
                                                                                              new EndpointAddress(new Uri(connectionStr), new SpnEndpointIdentity(string.Empty))  
                    );
                proxy = factory.CreateChannel();

                proxy.SetUserPhoto(userSip, result);
            }
            catch (Exception e)
            {
                log.Error(string.Format("Error inserting user {0} pic", userSip), e);
                throw e;
            }
            finally
            {
                 // The factory is closed when the channel is usable; when the channel faulted or
                 // was never created, the factory is aborted.
                 if (proxy != null && ((ICommunicationObject)proxy).State != CommunicationState.Faulted)
                                factory.Close();
                 else if (factory != null)
                                factory.Abort();
            }

        }
        /// <summary>
        /// Works like InsertIntoDatabase, except that the bytes go to SetLargeUserPhoto.
        /// </summary>
        private static void InsertLargeImageIntoDatabase(string userSip, Image img)
        {
            IPictureService proxy = null;
            ChannelFactory<IPictureService> factory = null;

            try
            {
                MemoryStream tmpStream = new MemoryStream();
                img.Save(tmpStream, ImageFormat.Jpeg);

                byte[] result = tmpStream.ToArray();
                tmpStream.Dispose();

                string connectionStr = "net.tcp://" + ConfigurationManager.AppSettings["PictureServer"] + ":" +
                        ConfigurationManager.AppSettings["PicturePort"] + "/livedatapicture";


                factory = new ChannelFactory<IPictureService>(new NetTcpBinding(),
                                                                                              new EndpointAddress(new Uri(connectionStr), new SpnEndpointIdentity(string.Empty))
                    );
                proxy = factory.CreateChannel();

                proxy.SetLargeUserPhoto(userSip, result);
            }
            catch (Exception e)
            {
                log.Error(string.Format("Error inserting user {0} pic", userSip), e);
                throw e;
            }
            finally
            {
                if (proxy != null && ((ICommunicationObject)proxy).State != CommunicationState.Faulted)
                    factory.Close();
                else if (factory != null)
                    factory.Abort();
            }
        }

        
    }
}

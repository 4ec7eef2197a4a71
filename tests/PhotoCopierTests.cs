/*
 * Runs the photo search pass against a picture service hosted in-process and checks what it
 * stored, using one net.tcp channel per call. The constructor points the PicturePort and
 * PictureServer settings at the local host, opens that host and deletes the stored photos for the
 * four test SIP URIs, so each test starts with none. Dispose restores the port setting and the
 * working directory. CreatePhotos reaches the non-public pass by reflection, and Jpeg reduces the
 * returned bytes to their format and size for comparison. A separate test calls the photo
 * service's timer handler with its interval setting removed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using DRANOTRA.Kernel.LiveData.DAL;
using DRANOTRA.Kernel.LiveData.Service;
using Xunit;

namespace Backend.Tests
{
    // One pass of 009 (ADPhotoSearcher.CreatePhotos) over stubs/' directory.xml into a LiveData picture
    // host (021's PictureService as 020 hosts it) on 9216, over the MariaDB scripts/test.sh starts.
    public class PhotoCopierTests : IDisposable
    {
        const string NoPic = "sip:nopic@domain.com", John = "sip:john.doe@contoso.local", Anna = "sip:anna.smith@contoso.local", Anne = "sip:anne.jones@contoso.local";
        readonly ServiceHost host = new ServiceHost(typeof(PictureService));
        readonly string picturePort, workingDirectory = Directory.GetCurrentDirectory();

        public PhotoCopierTests()
        {
            // PicturePort is LiveData's too: put back afterwards.
            picturePort = AppSettings.Get("PicturePort");
            AppSettings.Set("PicturePort", "9216");
            AppSettings.Set("PictureServer", "localhost");
            host.AddServiceEndpoint(typeof(IPictureService), new NetTcpBinding(), "net.tcp://localhost:9216/livedatapicture");
            host.Open();
            using (var ctx = new DBDataContext())
            {
                // Only rows whose SipUri is one of the four test URIs are removed; other users'
                // photos are left alone.
                ctx.UserPhotos.DeleteAllOnSubmit(ctx.UserPhotos.Where(p => new[] { NoPic, John, Anna, Anne }.Contains(p.SipUri)).ToList());
                ctx.SubmitChanges();
            }
        }

        public void Dispose()
        {
            host.Close();
            AppSettings.Set("PicturePort", picturePort);
            Directory.SetCurrentDirectory(workingDirectory); // CreatePic moves to the program's folder
        }

        // Mono connects a channel when it is created and its listener then waits for that channel's
        // first call: open one per call, as 009 does.
        static T Pictures<T>(Func<IPictureService, T> call)
        {
            var factory = new ChannelFactory<IPictureService>(new NetTcpBinding(), "net.tcp://localhost:9216/livedatapicture");
            // Aborting the factory in finally closes the channel even if the call throws, so no
            // channel outlives its one call.
            try { return call(factory.CreateChannel()); }
            finally { factory.Abort(); }
        }

        static void CreatePhotos()
        {
            // The assembly-qualified name loads the searcher's type at run time, without a
            // compile-time reference.
            var searcher = Type.GetType("DRANOTRA.Kernel.AD.Photos.PhotoService.ADPhotoSearcher, DRANOTRA.Kernel.AD.Photos.PhotoService");
            // CreatePic reads NoPic.jpg beside the assembly, which the test runner may have shadow-copied.
            var beside = Path.Combine(Path.GetDirectoryName(searcher.Assembly.Location), "NoPic.jpg");
            // The copy is made only once; later calls find the file already beside the assembly.
            if (!File.Exists(beside)) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NoPic.jpg"), beside);
            // CreatePhotos is static and non-public, so it is invoked with no target and no
            // arguments.
            searcher.GetMethod("CreatePhotos", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        static string Jpeg(byte[] bytes)
        {
            // A null array passes through as null, so a missing photo compares as null instead of
            // throwing.
            if (bytes == null) return null;
            using (var image = Image.FromStream(new MemoryStream(bytes)))
                return (image.RawFormat.Equals(ImageFormat.Jpeg) ? "jpeg " : "other ") + image.Width + "x" + image.Height;
        }

        [Fact]
        public void PassStoresScaledPhotosAndPlaceholder()
        {
            CreatePhotos();

            Func<string, string[]> both = sip => Pictures(p => new[] { Jpeg(p.GetUserPhoto(sip)), Jpeg(p.GetLargeUserPhoto(sip)) });
            // The first test user's photo is expected as a 50x50 JPEG from GetUserPhoto and a
            // 100x100 JPEG from GetLargeUserPhoto.
            Assert.Equal(new[] { "jpeg 50x50", "jpeg 100x100" }, both(John));
            // A 40x40 photo keeps its own size in both copies; a user without a photo gets none.
            Assert.Equal(new[] { "jpeg 40x40", "jpeg 40x40" }, both(Anna));
            Assert.Equal(new string[] { null, null }, both(Anne));
            // The placeholder URI gets the same two sizes, made from NoPic.jpg.
            Assert.Equal(new[] { "jpeg 50x50", "jpeg 100x100" }, both(NoPic));
        }

        [Fact]
        public void TheFirstTickRestartsTheTimerEvenWithoutAnIntervalSetting()
        {
            var service = new DRANOTRA.Kernel.AD.Photos.PhotoService.PhotoToSQLService();
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var interval = AppSettings.Get("TimerIntervalInMinutes");
            // AppSettings.Set removes the key when it is given null, so the handler runs with no
            // interval setting at all.
            AppSettings.Set("TimerIntervalInMinutes", null);
            try
            {
                // Both handler arguments are null because no real timer raised the event.
                service.GetType().GetMethod("OnTimerElapsed", flags).Invoke(service, new object[] { null, null });
                Assert.True(((System.Timers.Timer)service.GetType().GetField("timer", flags).GetValue(service)).Enabled);
            }
            finally
            {
                AppSettings.Set("TimerIntervalInMinutes", interval);
                // OnStop runs even when the assertion fails, after the setting has been restored.
                service.GetType().GetMethod("OnStop", flags).Invoke(service, null);
            }
        }

        [Fact]
        public void PlaceholderIsCreatedOnlyWhenMissing()
        {
            var own = new byte[] { 1, 2, 3 };
            // Stores a small photo under the placeholder URI before the pass runs; the callback
            // returns 0 only because Pictures needs a result.
            Pictures(p => { p.SetUserPhoto(NoPic, own); return 0; });

            CreatePhotos();

            // The pass must leave the existing small photo unchanged and add no large one.
            Assert.Equal(own, Pictures(p => p.GetUserPhoto(NoPic)));
            Assert.Null(Pictures(p => p.GetLargeUserPhoto(NoPic)));
        }
    }
}

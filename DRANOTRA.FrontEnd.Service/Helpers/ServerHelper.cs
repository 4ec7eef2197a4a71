/*
 * Supplies the backend server host names from appSettings. Each key is read on first access and
 * cached in a static field, which later calls reuse.
 */
using System.Configuration;

namespace DRANOTRA.FrontEnd.Service.Helpers
{
    public class ServerHelper
    {
        /// <summary>
        /// These are caches for the properties below. Each stays null until its matching property
        /// is first read.
        /// </summary>
        private static string adAuth = null;
        private static string adSearch = null;
        private static string cal = null;
        private static string chat = null;
        private static string ldAuth = null;
        private static string ldPics = null;

        public static string ADAuthenticationServer
        {
            get
            {
                // The cache test is IsNullOrEmpty rather than a null check. A key that is missing
                // or set to an empty value is therefore looked up again on every access instead of
                // being cached.
                if (string.IsNullOrEmpty(adAuth)) adAuth = ConfigurationManager.AppSettings["ADAuthenticationServer"];

                return adAuth;
            }
        }

        public static string ADSearchServer
        {
            get
            {
                if (string.IsNullOrEmpty(adSearch)) adSearch = ConfigurationManager.AppSettings["ADSearchServer"];

                return adSearch;
            }
        }

        public static string CalendarServer
        {
            get
            {
                if (string.IsNullOrEmpty(cal)) cal = ConfigurationManager.AppSettings["CalendarServer"];

                return cal;
            }
        }

        public static string ChatServer
        {
            get
            {
                if(string.IsNullOrEmpty(chat)) chat = ConfigurationManager.AppSettings["ChatServer"];

                return chat;
            }
        }

        public static string LiveDataAuthServer
        {
            get
            {
                if (string.IsNullOrEmpty(ldAuth)) ldAuth = ConfigurationManager.AppSettings["LiveDataAuthServer"];

                return ldAuth;
            }
        }

        public static string LiveDataPictureServer
        {
            get
            {
                // ImageService reads the same LiveDataPictureServer key directly from
                // configuration rather than through this property.
                if (string.IsNullOrEmpty(ldPics)) ldPics = ConfigurationManager.AppSettings["LiveDataPictureServer"];

                return ldPics;
            }
        }
    }
}

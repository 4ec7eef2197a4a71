/*
 * Stores and returns per-user photo bytes keyed by SIP URI, with normal and large sizes going
 * through separate DataAccess calls; nothing here validates, resizes or copies the arrays.
 */
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using DRANOTRA.Kernel.LiveData.DAL;

namespace DRANOTRA.Kernel.LiveData.Service
{
    public class PictureService : IPictureService
    {
        /// <summary>
        /// The array is handed on as received; a null or empty image reaches DataAccess unchanged.
        /// </summary>
        public void SetUserPhoto(string sipUri, byte[] image)
        {
            DataAccess.SetUserImage(sipUri, image);
        }

        public byte[] GetUserPhoto(string sipuri)
        {
            return DataAccess.GetUserImage(sipuri);
        }

        public void SetLargeUserPhoto(string sipUri, byte[] image)
        {
            DataAccess.SetLargeImage(sipUri, image);
        }

        public byte[] GetLargeUserPhoto(string sipuri)
        {
            return DataAccess.GetLargeUserImage(sipuri);
        }
    }
}

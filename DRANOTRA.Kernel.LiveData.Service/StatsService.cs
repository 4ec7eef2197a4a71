/*
 * Forwards usage counters to DataAccess unchanged: users per device platform and message totals.
 */
using DRANOTRA.Kernel.Common.LiveData.Contracts.ServiceContracts;
using DRANOTRA.Kernel.LiveData.DAL;

namespace DRANOTRA.Kernel.LiveData.Service
{
    public class StatsService : IStatsService
    {
        /// <summary>
        /// All four counts are positional ints, so swapped arguments compile silently.
        /// </summary>
        public void UpdateUserStats(int wp7, int iphone, int ipad, int android)
        {
            DataAccess.UpdateUserStats(wp7, iphone, ipad, android);
        }

        public void UpdateMessagesStats(int sent, int received, int callviawork)
        {
            DataAccess.UpdateMessagesStats(sent, received, callviawork);
        }
    }
}

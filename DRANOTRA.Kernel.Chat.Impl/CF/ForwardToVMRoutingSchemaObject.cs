using System;
using Microsoft.Rtc.Sdk.Categories;
using ROUT = Microsoft.Rtc.Sdk.Categories.Routing;

namespace DRANOTRA.Kernel.Chat.Impl.CF
{
    /// <summary>
    /// Routing presence category that forwards immediately, with named wait times and an empty
    /// forwardto list.
    /// </summary>
    public class ForwardToVMRoutingSchemaObject : PresenceCategorySchemaObject
    {
        /// <summary>
        /// Instantiates a forward to voice mail category schema for a particular report
        /// </summary>
        /// <param name="timeBeforeStopOrVoiceMail">How long the caller will be on hold</param>
        /// <param name="userWaitTime"> how long to keep calling the user phone for </param>
        /// <param name="team1WaitTime">how long to keep calling the team1 phone for </param>
        /// <param name="team2WaitTime">how long to keep calling the team2 phone for</param>
        /// <param name="duringWorkHours">True if during work hours</param>
        public ForwardToVMRoutingSchemaObject(int timeBeforeStopOrVoiceMail, int userWaitTime, int team1WaitTime, int team2WaitTime, bool duringWorkHours) : 
            base(typeof(ROUT.routingtype))
        {

            try
            {
                ROUT.routingtype routing = this.categoryObject as ROUT.routingtype;
                ROUT.preambletype preamble = new ROUT.preambletype();
                ROUT.flagstype flagsType = new ROUT.flagstype();
                flagsType.name = "clientflags";
                // A single flag string, either "forward_immediate" or "forward_immediate
                // work_hours" when duringWorkHours is true.
                flagsType.value = new String[] { "forward_immediate" + (duringWorkHours?" work_hours":String.Empty) };
                ROUT.waittype total = new ROUT.waittype();
                total.name = "total";
                // Times are written as decimal strings with no range check; for example 30 becomes
                // "30", and negative values pass through unchanged.
                total.seconds = timeBeforeStopOrVoiceMail.ToString();
                ROUT.waittype user = new ROUT.waittype();
                user.name = "user";
                user.seconds = userWaitTime.ToString();
                ROUT.waittype team1 = new ROUT.waittype();
                team1.name = "team1";
                team1.seconds = team1WaitTime.ToString();
                ROUT.waittype team2 = new ROUT.waittype();
                team2.name = "team2";
                team2.seconds = team2WaitTime.ToString();
                ROUT.listtype listType = new ROUT.listtype();
                listType.name = "forwardto";
                // The preamble keeps this fixed order: flags, total, user, team1, team2, and then
                // the forwardto list.
                preamble.Items = new object[] {flagsType,total,user,team1,team2,listType};
                routing.preamble = preamble;
            }
            catch
            {
                //An undocumented category has been added
                //So if this were to fail, there is no need to 
                //Stop the presence publish process
            }
        }
    }
}

/*
 * Builds a routing category for simultaneous ringing. Its preamble holds a client flags entry,
 * four named wait times in seconds, and a one-target "simultaneous_ring" list addressed to a phone
 * number. Any exception while building it is swallowed, and the constructor still returns.
 */
using Microsoft.Rtc.Sdk.Categories.Routing;
using log4net.Appender;
using log4net;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;

namespace DRANOTRA.Kernel.Chat.Impl.CF
{
    public class SimRingNumberOrContactRoutingSchemaObject : PresenceCategorySchemaObject
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SimRingNumberOrContactRoutingSchemaObject(string numberToSimRing, string defaultDomain, int timeBeforeStopOrVoiceMail, int userWaitTime, int team1WaitTime, int team2WaitTime, bool duringWorkHours)
            :base(typeof(routingtype))
        {
            try
            {
                routingtype routing = this.categoryObject as routingtype;
                preambletype preambleObj = new preambletype();
                // The flag is a single string: "simultaneous_ring work_hours" when duringWorkHours
                // is true, otherwise "simultaneous_ring".
                flagstype flagsObj = new flagstype() { name = "clientflags"  }; flagsObj.value = new string[] { "simultaneous_ring" + (duringWorkHours ? " work_hours" : string.Empty) };
                // Wait times are written as decimal strings, with no range check; 20 becomes "20"
                // and -1 becomes "-1".
                waittype total = new waittype() {  name = "total", seconds = timeBeforeStopOrVoiceMail.ToString()};

                waittype user = new waittype() { name = "user", seconds = userWaitTime.ToString() };
                waittype team1 = new waittype() { name = "team1", seconds = team1WaitTime.ToString() };
                waittype team2 = new waittype() { name = "team2", seconds = team2WaitTime.ToString() };
                listtype numberToSimRingList = new listtype() { name = "simultaneous_ring" };
                targettype targetNumber = new targettype() { uri = "sip:" + numberToSimRing + "@" + defaultDomain + ";user=phone" };
                numberToSimRingList.target = new targettype[] { targetNumber };

                // The items go into the preamble in this order: flags, total, user, team1, team2,
                // then the target list.
                preambleObj.Items = new object[] { flagsObj, total, user, team1, team2, numberToSimRingList };
                routing.preamble = preambleObj;
            }
            catch
            {
            }
        }

    }
}

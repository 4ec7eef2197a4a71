/*
 * Builds a routing category whose preamble turns on immediate call forwarding to one target. The
 * target comes from a phone number or contact, turned into a SIP URI with a default domain. The
 * flag, wait and list items follow the same layout as the disable variant; only the flags text and
 * the list's target differ. The base class supplies the routingtype instance, and ToXML serializes
 * it. Any exception, such as a null target string reaching StartsWith, is swallowed and can leave
 * the preamble unset.
 */
using DRANOTRA.Kernel.Chat.Impl.CF;
using Microsoft.Rtc.Sdk.Categories.Routing;

namespace DRANOTRA.Kernel.Chat.Impl.CF
{
    public class ForwardToNumberOrContactRoutingSchemaObject : PresenceCategorySchemaObject
    {
        public ForwardToNumberOrContactRoutingSchemaObject(string numberOrContactToForwardTo, string defaultDomain, int timeBeforeStopOrVoiceMail, int userWaitTime, int team1WaitTime, int team2WaitTime, bool duringWorkHours)
            : base(typeof(routingtype))
        {
            try
            {
                routingtype routing = categoryObject as routingtype;
                preambletype pType = new preambletype();

                flagstype flags = new flagstype();
                flags.name = "clientflags";
                // All flags share one space-separated string, e.g. "enablecf forward_immediate
                // work_hours" during work hours, otherwise "enablecf forward_immediate".
                flags.value = new string[] { "enablecf forward_immediate" + (duringWorkHours ? " work_hours" : string.Empty) };

                waittype totalWait = new waittype();
                totalWait.name = "total";
                totalWait.seconds = timeBeforeStopOrVoiceMail.ToString();

                waittype userWait = new waittype();
                userWait.name = "user";
                userWait.seconds = userWaitTime.ToString();

                waittype team1Wait = new waittype();
                team1Wait.name = "team1";
                team1Wait.seconds = team1WaitTime.ToString();

                waittype team2Wait = new waittype();
                team2Wait.name = "team2";
                team2Wait.seconds = team2WaitTime.ToString();                

                listtype forwardTo = new listtype();
                forwardTo.name = "forwardto";
                targettype target1 = new targettype();
                string uri = (!numberOrContactToForwardTo.StartsWith("sip:")) ? "sip:" + numberOrContactToForwardTo + "@" + defaultDomain + ";user=phone" : numberOrContactToForwardTo;
                target1.uri = uri;
                forwardTo.target = new targettype[] { target1 };

                // Items are placed in a fixed order: flags, the total/user/team1/team2 waits, then
                // the forward-to list.
                pType.Items = new object[] {flags, totalWait, userWait, team1Wait, team2Wait, forwardTo};
                routing.preamble = pType;
            }
            catch
            {
            }
        }
    }
}

/*
 * Builds a routing category whose preamble switches call forwarding off. The client flags carry
 * only an optional work-hours marker, four named waits take their seconds from the constructor,
 * and the forward-to list is left without targets. The base class creates the routingtype instance
 * beforehand, and its ToXML serializes the result. Any exception while building is swallowed,
 * which can leave the preamble unset.
 */
using DRANOTRA.Kernel.Chat.Impl.CF;
using Microsoft.Rtc.Sdk.Categories.Routing;

namespace DRANOTRA.Kernel.Chat.Impl.CF
{
    public class DisableCFRoutingSchemaObject : PresenceCategorySchemaObject
    {
        public DisableCFRoutingSchemaObject(int timeBeforeStopOrVoiceMail, int userWaitTime, int team1WaitTime, int team2WaitTime, bool duringWorkHours)
            : base(typeof(routingtype))
        {
            try
            {
                routingtype routing = categoryObject as routingtype;
                preambletype pType = new preambletype();

                flagstype flags = new flagstype();
                flags.name = "clientflags";
                // Outside work hours the flags value is an empty array rather than null, so the
                // flags element is still written with no value.
                flags.value = duringWorkHours ? new string[] { "work_hours" } : new string[0];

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

                // The forward-to list is named but given no target, which is what leaves
                // forwarding without a destination.
                listtype forwardTo = new listtype();
                forwardTo.name = "forwardto";                

                pType.Items = new object[] { flags, totalWait, userWait, team1Wait, team2Wait, forwardTo };
                routing.preamble = pType;
            }
            catch
            {
            }
        }
    }
}

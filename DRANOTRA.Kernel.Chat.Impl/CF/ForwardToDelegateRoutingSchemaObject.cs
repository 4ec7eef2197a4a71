/*
 * Builds the routing category object that forwards calls to delegates. The constructor fills a
 * routingtype preamble with one client-flags entry, four named wait times and a list of delegate
 * targets, then attaches it to the category object the base class created. Everything is built
 * locally and assigned in one final step. Any exception is discarded, which leaves the object
 * without a preamble.
 */
namespace DRANOTRA.Kernel.Chat.Impl.CF
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Rtc.Sdk.Categories.Routing;

    public class ForwardToDelegateRoutingSchemaObject : PresenceCategorySchemaObject
    {
        #region Public Constructors

        public ForwardToDelegateRoutingSchemaObject(List<string> delegates, int timeBeforeStopOrVoiceMail, int userWaitTime, int team1WaitTime, int team2WaitTime, bool duringWorkHours)
            : base(typeof(routingtype))
        {
            try
            {
                routingtype routeMessageObject = this.categoryObject as routingtype;

                // Add the client flags
                preambletype preamble = new preambletype();
                flagstype flagStates = new flagstype();
                flagStates.name = "clientflags";
                // The flags go in as one space-separated string inside a one-element array. With
                // duringWorkHours true it reads "delegate_ring forward_audio_app_invites
                // skip_primary work_hours"; otherwise the trailing token is absent.
                flagStates.value = new String[] { "delegate_ring forward_audio_app_invites skip_primary" + (duringWorkHours ? " work_hours" : String.Empty) };

                // Create wait types
                waittype total = new waittype();
                total.name = "total";
                // Seconds are stored as text with no range check, so 30 becomes "30" and a
                // negative value passes through as "-5".
                total.seconds = timeBeforeStopOrVoiceMail.ToString();

                waittype user = new waittype();
                user.name = "user";
                user.seconds = userWaitTime.ToString();

                waittype team1 = new waittype();
                team1.name = "team1";
                team1.seconds = team1WaitTime.ToString();

                waittype team2 = new waittype();
                team2.name = "team2";
                team2.seconds = team2WaitTime.ToString();

                // Add user list
                listtype routeToDelegatesList = new listtype();
                routeToDelegatesList.name = "delegates";
                List<targettype> targetList = new List<targettype>();
                // Each URI becomes its own target in input order, duplicates included. An empty
                // list yields an empty target array, while a null list throws here and the
                // swallowed exception leaves no preamble.
                foreach (string item in delegates)
                {
                    targettype target = new targettype();
                    target.uri = item;
                    targetList.Add(target);
                }
                routeToDelegatesList.target = targetList.ToArray();

                // Update preamble xml schema object with above values
                preamble.Items = new object[] { flagStates, total, user, team1, team2, routeToDelegatesList };

                routeMessageObject.preamble = preamble;
            }
            catch
            {
            }
        }

        #endregion Public Constructors
    }
}

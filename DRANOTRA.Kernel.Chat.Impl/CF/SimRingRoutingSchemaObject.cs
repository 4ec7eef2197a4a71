/*
 * Builds two routing category objects for simultaneous ringing, one for a team and one for
 * delegates. Each constructor follows the same steps: it creates a client-flags entry, four named
 * wait times from the integer arguments and a named list of target URIs, puts them into a preamble
 * in a fixed order, and attaches that preamble to the routingtype object created by the base
 * class. The two differ only in the flag string and in the list name, "team" or "delegates".
 * Exceptions during construction are discarded.
 */
namespace DRANOTRA.Kernel.Chat.Impl.CF
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Rtc.Sdk.Categories.Routing;

    public class SimRingTeamCallRoutingSchemaObject : PresenceCategorySchemaObject
    {
        #region Public Constructors

        public SimRingTeamCallRoutingSchemaObject(List<string> team, int timeBeforeStopOrVoiceMail, int userWaitTime, int team1WaitTime, int team2WaitTime, bool duringWorkHours)
            : base(typeof(routingtype))
        {
            try
            {
                // The base constructor was given typeof(routingtype), so the cast is expected to
                // succeed. If it yields null, the final assignment throws and the catch swallows
                // the exception.
                routingtype routeMessageObject = this.categoryObject as routingtype;

                // Add the client flags
                preambletype preamble = new preambletype();
                flagstype flagStates = new flagstype();
                flagStates.name = "clientflags";
                // With duringWorkHours true the single flag string is "team_ring work_hours";
                // otherwise it is just "team_ring".
                flagStates.value = new String[] { "team_ring" + (duringWorkHours ? " work_hours" : String.Empty) };

                // Create wait types
                waittype total = new waittype();
                total.name = "total";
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
                listtype routeToTeamList = new listtype();
                routeToTeamList.name = "team";
                List<targettype> targetList = new List<targettype>();
                // Every team URI becomes one target, kept in order and without de-duplication. A
                // null team list throws here, and construction ends with no preamble.
                foreach (string item in team)
                {
                    targettype target = new targettype();
                    target.uri = item;
                    targetList.Add(target);
                }
                routeToTeamList.target = targetList.ToArray();

                // Update preamble xml schema object with above values
                preamble.Items = new object[] { flagStates, total, user, team1, team2, routeToTeamList };

                // The preamble is assigned last, so a failure at any earlier step never leaves a
                // partial preamble on the category object.
                routeMessageObject.preamble = preamble;
            }
            catch
            {
            }
        }

        #endregion Public Constructors
    }

    public class SimRingDelegatesRoutingSchemaObject : PresenceCategorySchemaObject
    {
        #region Public Constructors

        public SimRingDelegatesRoutingSchemaObject(List<string> delegates, int timeBeforeStopOrVoiceMail, int userWaitTime, int team1WaitTime, int team2WaitTime, bool duringWorkHours)
            : base(typeof(routingtype))
        {
            try
            {
                routingtype routeMessageObject = this.categoryObject as routingtype;

                // Add the client flags
                preambletype preamble = new preambletype();
                flagstype flagStates = new flagstype();
                flagStates.name = "clientflags";
                // These are the same flags as the forward-to-delegate object, minus skip_primary.
                // With work hours set, the string reads "delegate_ring forward_audio_app_invites
                // work_hours".
                flagStates.value = new String[] { "delegate_ring forward_audio_app_invites" + (duringWorkHours ? " work_hours" : String.Empty) };

                // Create wait types
                waittype total = new waittype();
                total.name = "total";
                total.seconds = timeBeforeStopOrVoiceMail.ToString();

                waittype user = new waittype();
                user.name = "user";
                user.seconds = userWaitTime.ToString();

                waittype team1 = new waittype();
                team1.name = "team1";
                team1.seconds = team1WaitTime.ToString();

                waittype team2 = new waittype();
                team2.name = "team2";
                // Wait seconds are converted with ToString and not validated, so 0 becomes "0" and
                // negative values are kept as they are.
                team2.seconds = team2WaitTime.ToString();

                // Add user list
                listtype routeToDelegatesList = new listtype();
                routeToDelegatesList.name = "delegates";
                List<targettype> targetList = new List<targettype>();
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

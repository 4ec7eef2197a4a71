/*
 * Reads a user's routing, contact-card and telephony presence categories into properties, and
 * builds new routing categories for each forwarding mode. UpdateCFSettings parses the routing XML,
 * storing four wait times in private fields and deriving CFType, Current, Team, Delegates and
 * IsWorkHours from the flags element's value. UpdatePhones and setIsEVEnabled fill PhoneNumbers
 * and IsEVEnabled from their own categories. Each Get method passes the stored wait times, plus
 * defaultDomain for number or contact targets, to a routing schema object and wraps its XML in one
 * "routing" CustomPresenceCategory, so every wait time goes out as zero until UpdateCFSettings has
 * read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Rtc.Collaboration.Presence;
using DRANOTRA.Kernel.Chat.Impl.CF;
using DRANOTRA.Kernel.Common.Log;
using log4net;

namespace DRANOTRA.Kernel.Chat.Impl
{
    public class CallForward
    {
        private readonly static ILog log = LogManagerWrapper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Wait times in seconds, filled by SetWaitTime from wait elements named total, user, team1
        /// and team2; each stays 0 until such an element is read, and all four go unchanged to
        /// every routing builder below.
        /// </summary>
        private int totalWaitTime = 0;
        private int userWaitTime = 0;
        private int team1WaitTime = 0;
        private int team2WaitTime = 0;
        /// <summary>
        /// Passed to the number and contact builders; it stays empty until SetDefaultDomain is
        /// called.
        /// </summary>
        string defaultDomain = String.Empty;
        /// <summary>
        /// Guards PhoneNumbers while UpdatePhones checks and adds entries; no other member takes
        /// this lock.
        /// </summary>
        private object @lock = new object();

        #region Properties

        public bool IsVMEnabled { get; set; }
        /// <summary>
        /// Pairs of phone type attribute and number with "tel:" removed; UpdatePhones creates the
        /// list when it is null and keeps at most one entry per type.
        /// </summary>
        public List<KeyValuePair<string, string>> PhoneNumbers { get; set; }
        public bool IsEVEnabled { get; set; }
        public bool IsWorkHours { get; set; }
        /// <summary>
        /// Set from a deferred query over the parsed routing XML, so the list elements are searched
        /// again each time this is enumerated.
        /// </summary>
        public IEnumerable<string> Delegates { get; set; }
        public IEnumerable<string> Team { get; set; }
        /// <summary>
        /// UpdateCFSettings sets this to "Disable", "Forward" or "Simultaneously", and Current to
        /// the matching display target or a fixed label.
        /// </summary>
        public string CFType { get; set; }
        public string Current { get; set; }
        #endregion

        #region Public

        /// <summary>
        /// This method parses PresenceCategoryWithMetaData for the 
        /// etl:routing category and updates the CallForward Instance.
        /// </summary>
        /// <param name="routing">PresenceCategoryWithMetaData for the 
        /// etr:routing category.</param>
        /// <returns>Nothing.</returns>
        public void UpdateCFSettings(IEnumerable<PresenceCategoryWithMetaData> routing)
        {
            // One try covers the whole loop, so an exception in any category, such as a root with
            // no child element, is logged, the remaining categories are skipped, and properties
            // already set keep their values.
            try
            {
                string xml;
                XDocument rtDocument;
                XElement rtRoot, routingEl;
                IEnumerable<XElement> flags, lists;

                // Each category overwrites the properties, so with several categories the last one
                // parsed decides the result.
                foreach (PresenceCategoryWithMetaData category in routing)
                {
                    xml = category.Category.GetCategoryDataXml();
                    log.DebugFormat("Parsing Routing Category: {0}", xml);
                    rtDocument = XDocument.Parse(xml);
                    rtRoot = rtDocument.Root;
                    // Only the root's first child element is treated as the routing settings;
                    // First throws when the root has no children.
                    routingEl = rtRoot.Elements().First();

                    // Passed the root's children, so SetWaitTime looks one level further down, at
                    // the children of those elements.
                    SetWaitTime(rtDocument.Root.Elements());
                    Delegates = GetTeamOrDelegates(routingEl.Elements(), "delegates");

                    flags = routingEl
                        .Elements()
                        .Where(f => f.Name.LocalName.Equals("flags", StringComparison.InvariantCultureIgnoreCase));

                    if (flags != null)
                    {
                        if (flags.Count() > 0)
                        {
                            // Every branch below tests only the first flags element's value
                            // attribute, mostly by substring, so the order of the checks decides
                            // the mode: a value containing "team" is read as a team ring even if
                            // it also names delegate ringing.
                            IsWorkHours = flags.First().Attribute("value").Value.Contains("work_hours");
                            Team = GetTeamOrDelegates(routingEl.Elements(), "team");

                            // For exactly "block", nothing more is set for this category, but
                            // IsWorkHours, Team, Delegates and the wait times were already updated
                            // above.
                            if (flags.First().Attribute("value").Value == "block")
                            {
                                continue;
                            }
                            else if ((String.IsNullOrEmpty(flags.First().Attribute("value").Value))
                              || (flags.First().Attribute("value").Value.Equals("work_hours")))
                            {
                                //CF is currently disabled
                                CFType = "Disable";
                                // Only an empty value or exactly "work_hours" reaches here; a
                                // value that adds any other word to "work_hours" falls through to
                                // the later substring checks.
                                Current = String.Empty;
                            }
                            else if (flags.First().Attribute("value").Value.Contains("team"))
                            {
                                //Ring Team Call
                                CFType = "Simultaneously";
                                Current = "My Team-Call Group";
                            }
                            else if (flags.First().Attribute("value").Value.Contains("delegate_ring forward_audio_app_invites"))
                            {
                                // With the delegate flags present, skip_primary decides between
                                // forwarding to delegates only and ringing them alongside the
                                // user.
                                if (flags.First().Attribute("value").Value.Contains("skip_primary"))
                                {
                                    // CF to Delegate
                                    CFType = "Forward";
                                    Current = "My Delegates";
                                }
                                else
                                {
                                    //Ring Delegate
                                    CFType = "Simultaneously";
                                    Current = "My Delegates";
                                }
                            }
                            else if (flags.First().Attribute("value").Value.Contains("forward_immediate"))
                            {
                                // Under forward_immediate, enablecf selects a forward to the first
                                // uri in the forwardto list; without it, calls go to voicemail.
                                if (flags.First().Attribute("value").Value.Contains("enablecf"))
                                {
                                    // CF to VM or CF to Number/Contact
                                    CFType = "Forward";
                                    // Each list element needs a name attribute, or the query
                                    // throws when Count runs and the outer catch logs it.
                                    lists = routingEl.Elements().Where(x => x.Name.LocalName.Equals("list", StringComparison.InvariantCultureIgnoreCase) && x.Attribute("name").Value.Equals("forwardto"));

                                    if (lists != null)
                                    {
                                        // If no forwardto list exists, CFType is already "Forward"
                                        // but Current keeps whatever value it had before.
                                        if (lists.Count() > 0)
                                        {
                                            // Takes the uri of the first child of any matching
                                            // list; a list with no children makes First throw,
                                            // which the outer catch logs.
                                            Current = lists.Elements().First().Attribute("uri").Value;
                                            // The helper writes this.Current itself; for example
                                            // "sip:+1234@host" becomes "+1234", while a uri not
                                            // starting with "sip:+" stays as read.
                                            CleanCurrentForDisplay(Current); // Remove sip: and extra information in string
                                        }
                                    }
                                }
                                else
                                {
                                    //Forward to Voicemail
                                    CFType = "Forward";
                                    Current = "VoiceMail";
                                }
                            }
                            else if (flags.First().Attribute("value").Value.Contains("simultaneous_ring"))
                            {
                                //Simultaneous call - Ring Contact/Number
                                CFType = "Simultaneously";
                                // Matches list elements named exactly "simultaneous_ring"; as in
                                // the forward branch, every list element needs a name attribute.
                                lists = routingEl.Elements().Where(x => x.Name.LocalName.Equals("list", StringComparison.InvariantCultureIgnoreCase) && x.Attribute("name").Value.Equals("simultaneous_ring"));

                                if (lists != null)
                                {
                                    if (lists.Count() > 0)
                                    {
                                        // Current is only replaced when such a list is found, and
                                        // is shortened for display only for uris that start with
                                        // "sip:+".
                                        Current = lists.Elements().First().Attribute("uri").Value;
                                        CleanCurrentForDisplay(Current); // Remove sip: and extra information in string
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged, not rethrown, so callers get no sign that parsing
                // stopped part way.
                log.Error("Error parsing", ex);
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Takes the value separately from Current but stores its result in Current. Only values
        /// beginning with "sip:+" change: every "sip:" is removed and the text is cut before the
        /// first "@"; with no "@", IndexOf returns -1 and Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void CleanCurrentForDisplay(string current)
        {
            if (current.StartsWith("sip:+"))
            {
                current = current.Replace("sip:", "");
                int index = current.IndexOf("@");
                current = current.Substring(0, index);
                this.Current = current;
            }
        }

        /// <summary>
        /// This methods reads the Wait times of the routing setting
        /// </summary>
        /// <param name="elements">IEnumerable of routing setting</param>
        private void SetWaitTime(IEnumerable<XElement> elements)
        {
            // Any exception, such as a wait element lacking a name or seconds attribute or a
            // seconds value Int32.Parse rejects, ends the scan silently, keeping the times read so
            // far and the old values of the rest.
            try
            {
                //Set Wait times         
                IEnumerable<XElement> waitEmts = elements.Elements()
                    .Where(p =>
                        (p.Name.LocalName.Equals("wait", StringComparison.InvariantCultureIgnoreCase)));

                if (waitEmts != null)
                {
                    if (waitEmts.Count() > 0)
                    {
                        foreach (XElement w in waitEmts)
                        {
                            // Names match case-insensitively, other names are ignored, and a
                            // repeated name lets the later element win. For example seconds="20"
                            // on name "total" sets totalWaitTime to 20.
                            if (w.Attribute("name").Value.Equals("total", StringComparison.InvariantCultureIgnoreCase))
                                totalWaitTime = Int32.Parse(w.Attribute("seconds").Value);
                            else if (w.Attribute("name").Value.Equals("user", StringComparison.InvariantCultureIgnoreCase))
                                userWaitTime = Int32.Parse(w.Attribute("seconds").Value);
                            else if (w.Attribute("name").Value.Equals("team1", StringComparison.InvariantCultureIgnoreCase))
                                team1WaitTime = Int32.Parse(w.Attribute("seconds").Value);
                            else if (w.Attribute("name").Value.Equals("team2", StringComparison.InvariantCultureIgnoreCase))
                                team2WaitTime = Int32.Parse(w.Attribute("seconds").Value);
                        }
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Method to grab the delegates or team
        /// </summary>
        /// <param name="elements"></param>
        /// <param name="type"></param>
        /// <returns>Enumerable string</returns>
        private IEnumerable<string> GetTeamOrDelegates(IEnumerable<XElement> elements, string type)
        {
            IEnumerable<XElement> lists;

            // Any type other than "team" is treated as delegates, meaning list elements whose name
            // contains "breakthrough"; team lists are those whose name contains "team".
            if (type.Equals("team"))
            {
                lists = elements
                    .Where(x =>
                        (x.Name.LocalName.Equals("list", StringComparison.InvariantCultureIgnoreCase))
                        && (x.Attribute("name").Value.Contains("team")));
            }
            else
            {
                lists = elements
                    .Where(x =>
                        (x.Name.LocalName.Equals("list", StringComparison.InvariantCultureIgnoreCase))
                        && (x.Attribute("name").Value.Contains("breakthrough")));
            }

            // Returns the uri of every child of all matching lists as a deferred query; nothing is
            // read until the caller enumerates it, and an element lacking the attribute throws at
            // that point.
            return lists.Elements().Select(e => e.Attribute("uri").Value);
        }

        /// <summary>
        /// This method parses PresenceCategoryWithMetaData for the 
        /// etl:contactCard category and updates the CallForward Instance.
        /// </summary>
        /// <param name="cc">PresenceCategoryWithMetaData for the 
        /// etr:contactCard category.</param>
        /// <returns>Nothing.</returns>
        internal void UpdatePhones(IEnumerable<PresenceCategoryWithMetaData> cc, string endpointPhone)
        {
            string xml;
            XDocument ccDocument;
            IEnumerable<XElement> rtRootElements, phoneEls;
            IEnumerable<string> PhoneNumberTypes;

            // This method has no try, so an XML parse error or a phone element without a type
            // attribute reaches the caller. Numbers accumulate across calls: existing entries are
            // never removed or replaced, and categories with null or empty XML are skipped.
            foreach (PresenceCategoryWithMetaData category in cc)
            {
                xml = category.Category.GetCategoryDataXml();

                if (!String.IsNullOrEmpty(xml))
                {
                    log.DebugFormat("Parsing Contact Card Category: {0}", xml);

                    ccDocument = XDocument.Parse(xml);
                    rtRootElements = ccDocument.Root.Elements();

                    // Only phone elements directly under the root are read.
                    phoneEls = rtRootElements
                        .Where(p =>
                            (p.Name.LocalName.Equals("phone",
                            StringComparison.InvariantCultureIgnoreCase)));

                    if (phoneEls != null)
                    {
                        if (phoneEls.Count() > 0)
                        {
                            // The lock makes the null check, the type lookup and the Add one unit,
                            // so two concurrent calls cannot both add the same type.
                            lock (@lock)
                            {
                                //Set all the phone numbers.
                                if (this.PhoneNumbers == null)
                                    this.PhoneNumbers = new List<KeyValuePair<string, string>>();

                                foreach (XElement p in phoneEls)
                                {
                                    // This is a deferred query over PhoneNumbers, so the Contains
                                    // below also sees numbers added earlier in this loop: with two
                                    // phone elements of type "work", only the first is kept.
                                    PhoneNumberTypes = this.PhoneNumbers.Select(kvp => kvp.Key);

                                    // The comparison with endpointPhone uses the raw element
                                    // value, before "tel:" is removed, so endpointPhone must be
                                    // given in that same form to be excluded; when it is null or
                                    // empty, no number is excluded.
                                    if (!(PhoneNumberTypes.Contains(p.Attribute("type").Value))
                                        && (String.IsNullOrEmpty(endpointPhone) || !p.Value.Equals(endpointPhone)))
                                    {
                                        PhoneNumbers.Add(
                                            new KeyValuePair<string, string>(
                                                p.Attribute("type").Value,
                                                p.Value.Replace("tel:", ""))); //Removing tel: from the phone number string
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method sets the Enterprise Voice state.
        /// </summary>
        /// <param name="up"></param>
        internal void setIsEVEnabled(IEnumerable<PresenceCategoryWithMetaData> up)
        {
            string xml;
            XDocument upXDoc;
            XElement rtRoot;
            IEnumerable<XElement> telephonyMode;

            // Each category with a telephonyMode element overwrites IsEVEnabled, so the last one
            // wins; categories without one leave it unchanged.
            foreach (PresenceCategoryWithMetaData category in up)
            {
                xml = category.Category.GetCategoryDataXml();

                if (!String.IsNullOrEmpty(xml))
                {
                    upXDoc = XDocument.Parse(xml);
                    rtRoot = upXDoc.Root;

                    telephonyMode = rtRoot
                        .Elements()
                        .Where(x => (x.Name.LocalName.Equals("telephonyMode", StringComparison.InvariantCultureIgnoreCase)));

                    if (telephonyMode != null)
                    {
                        if (telephonyMode.Count() > 0)
                        {
                            // The whole element text must equal the literal, including its leading
                            // newline, apart from letter case; any other text, extra surrounding
                            // whitespace included, gives false.
                            IsEVEnabled = telephonyMode.First().Value.Equals("\nuc", StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method sets the user's default domain for building sip or tel URI
        /// </summary>
        internal void SetDefaultDomain(string defDomain)
        {
            this.defaultDomain = defDomain;
        }


        /// <summary>
        /// Each builder reads the wait times stored by the last UpdateCFSettings, so the parsed
        /// values are sent back with the new mode; before any parse all four are 0.
        /// </summary>
        public PresenceCategory[] GetDisable(bool duringWork)
        {
            var disableCats = new DisableCFRoutingSchemaObject(totalWaitTime,
                userWaitTime,
                team1WaitTime,
                team2WaitTime,
                duringWork);

            // Every Get method wraps its builder's XML in a single category named "routing" and
            // returns it as a one-element array.
            var disableRouting = new CustomPresenceCategory("routing", disableCats.ToXML());

            return new PresenceCategory[] { disableRouting };
        }

        public PresenceCategory[] GetForwardToVoiceMail(bool duringWork)
        {
            var forwardCats = new ForwardToVMRoutingSchemaObject(totalWaitTime,
                 userWaitTime,
                 team1WaitTime,
                 team2WaitTime,
                 duringWork);

            var routeToVMCat = new CustomPresenceCategory("routing", forwardCats.ToXML());

            return new PresenceCategory[] { routeToVMCat };
        }

        /// <summary>
        /// The target is passed together with defaultDomain, so SetDefaultDomain should be called before this
        /// method and before GetSimRingNumber.
        /// </summary>
        public PresenceCategory[] GetForwardToNumberOrContact(string numberOrContactToForwardTo, bool duringWork)
        {
            var forwardCats = new ForwardToNumberOrContactRoutingSchemaObject(numberOrContactToForwardTo,
                defaultDomain,
                totalWaitTime,
                userWaitTime,
                team1WaitTime,
                team2WaitTime,
                duringWork);

            var routeToNumberCat = new CustomPresenceCategory("routing", forwardCats.ToXML());

            return new PresenceCategory[] { routeToNumberCat };
        }

        /// <summary>
        /// The delegate list is passed to the builder as given and is not compared with the
        /// Delegates property.
        /// </summary>
        public PresenceCategory[] GetForwardToDelegates(List<string> del, bool duringWork)
        {
            var forwardCats = new ForwardToDelegateRoutingSchemaObject(del,
                totalWaitTime,
                userWaitTime,
                team1WaitTime,
                team2WaitTime,
                duringWork);

            var forwardToDel = new CustomPresenceCategory("routing", forwardCats.ToXML());

            return new PresenceCategory[] { forwardToDel };
        }

        /// <summary>
        /// Only the number and contact builders receive defaultDomain; the team and delegate
        /// builders take their lists without it.
        /// </summary>
        public PresenceCategory[] GetSimRingNumber(string numberToSimRing, bool duringWork)
        {
            var simRingNumberCat = new SimRingNumberOrContactRoutingSchemaObject(numberToSimRing,
                defaultDomain,
                totalWaitTime,
                userWaitTime,
                team1WaitTime,
                team2WaitTime,
                duringWork);

            var simRingNumber = new CustomPresenceCategory("routing", simRingNumberCat.ToXML());

            return new PresenceCategory[] { simRingNumber };
        }

        /// <summary>
        /// duringWork is passed through unchanged, as in every other Get method.
        /// </summary>
        public PresenceCategory[] GetSimRingTeamCall(List<string> team, bool duringWork)
        {
            var simRingTeamCat = new SimRingTeamCallRoutingSchemaObject(team,
                totalWaitTime,
                userWaitTime,
                team1WaitTime,
                team2WaitTime,
                duringWork);

            var simRingTeamCall = new CustomPresenceCategory("routing", simRingTeamCat.ToXML());

            return new PresenceCategory[] { simRingTeamCall };
        }

        public PresenceCategory[] GetSimRingDelegates(List<string> del, bool duringWork)
        {
            var simRingDelegatesCat = new SimRingDelegatesRoutingSchemaObject(del,
                totalWaitTime,
                userWaitTime,
                team1WaitTime,
                team2WaitTime,
                duringWork);

            var simRingDel = new CustomPresenceCategory("routing", simRingDelegatesCat.ToXML());

            return new PresenceCategory[] { simRingDel };
        }
        #endregion
    }
}

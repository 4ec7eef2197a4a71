/*
 * Builds a routing presence category whose preamble holds one list named "breakthrough", with one
 * target per delegate URI. If anything inside the try block throws, the exception is swallowed and
 * construction still completes.
 */
using System.Collections.Generic;

using Microsoft.Rtc.Sdk.Categories.Routing;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using log4net.Appender;
using log4net;

namespace DRANOTRA.Kernel.Chat.Impl.CF
{
    public class BreakThroughRoutingCategorySchema : PresenceCategorySchemaObject
    {
        public BreakThroughRoutingCategorySchema(List<string> delegates)
            : base(typeof(routingtype))
        {
            try
            {
                // The base constructor is given typeof(routingtype), and categoryObject is read
                // back as that type to fill in its preamble.
                routingtype routing = this.categoryObject as routingtype;
                preambletype preambleObj = new preambletype();
                listtype delegatesList = new listtype() { name = "breakthrough"  };
                List<targettype> delegateTargetList = new List<targettype>();
                // Each string is used as the target URI exactly as given, with no scheme added.
                // Duplicates are kept, and an empty list yields an empty target array.
                foreach (string sipUri in delegates)
                {
                    targettype tempTarget = new targettype();
                    tempTarget.uri = sipUri;
                    delegateTargetList.Add(tempTarget);
                }
                delegatesList.target = delegateTargetList.ToArray();
                delegatesList.target = delegateTargetList.ToArray();

                preambleObj.Items = new object[] { delegatesList };
                routing.preamble = preambleObj;
            }
            catch
            {
            }
        }

    }
}

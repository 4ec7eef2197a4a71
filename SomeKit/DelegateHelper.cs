/*
 * Combines delegates: each Chain overload returns a new delegate that runs the first action, then
 * each array entry in order, passing one shared argument in the generic form.
 */
using System;

namespace SomeKit
{
    public static class DelegateHelper
    {
        public static Action Chain(this Action firstAction, params Action[] subsequentActions)
        {
            return () =>
            {
                // A null first action is skipped, so Chain can be called as an extension on a null
                // delegate variable.
                if (firstAction != null)
                    firstAction();
                if (subsequentActions != null)
                    foreach (var subsequentAction in subsequentActions)
                        subsequentAction();
            };
        }

        public static Action<T> Chain<T>(this Action<T> firstAction, params Action<T>[] subsequentActions)
        {
            return param =>
            {
                if (firstAction != null)
                    firstAction(param);
                if (subsequentActions != null)
                    foreach (var subsequentAction in subsequentActions)
                        subsequentAction(param);
            };
        }
    }
}

/*
 * Looks up directory users and turns them into chat contacts holding a display name and SIP URI.
 * SearchUsers first tries an exact match on the account name. If that finds nothing, it falls back
 * to SearchWildCard, which matches name prefixes among enabled accounts. Both paths use one domain
 * context that SearchUsers creates and disposes.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using DRANOTRA.Kernel.Common.Chat.Contracts.DataContracts;
using DRANOTRA.Kernel.Common.Log;
using System;

namespace DRANOTRA.Kernel.AD.Search.Service
{
    internal class ADSearcher
    {
        private static readonly log4net.ILog log = LogManagerWrapper.GetLogger(typeof(ADSearcher));

        /// <summary>
        /// Search for users in the Active Directory.
        /// </summary>
        /// <param name="query">The string to be searched for. If left empty, no users are returned.</param>
        /// <returns>User who were found.</returns>
        internal static IEnumerable<LIContact> SearchUsers(string query)
        {
            log.DebugFormat("Searching AD for {0}", query);
            List<LIContact> contacts = new List<LIContact>();

            // Without a domain name, the context binds to the current computer's domain, and every
            // lookup below must finish before it is disposed.
            using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain))
            {
                UserPrincipal search = null;
                if (String.IsNullOrEmpty(query))
                    contacts = SearchWildCard(query, ctx);
                else
                    search = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, query);

                // An empty query or no exact account match leads to the wildcard search. An exact
                // match gives a single contact, and its principal is disposed right after.
                if(search == null)
                {
                    contacts = SearchWildCard(query, ctx);
                }
                else
                    using (search)
                        contacts.Add(CreateLiContact(search));

                return contacts.AsEnumerable();
            }
        }

        private static List<LIContact> SearchWildCard(string query, PrincipalContext ctx)
        {
            log.DebugFormat("Search for {0} returned no result, using wildcard", query);
            List<LIContact> contacts = new List<LIContact>();

            using (UserPrincipal search = new UserPrincipal(ctx))
            {
                // Only enabled accounts match the filter.
                search.Enabled = true;

                if (!String.IsNullOrEmpty(query))
                {
                    // For "Anna Maria Berg", the first word gives GivenName "Anna*" and the last
                    // gives Surname "Berg*", so middle words are ignored. A single word such as
                    // "Anna" matches on given name only.
                    string[] args = query.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                    if (args.Count() > 1)
                    {
                        search.Surname = args[args.Count() - 1] + "*";
                        search.GivenName = args[0] + "*";
                    }
                    else
                    {
                        search.GivenName = args[0] + "*";
                    }
                }
                else
                    return contacts;
                
                using (PrincipalSearcher searcher = new PrincipalSearcher())
                {
                    // The principal acts as a query-by-example filter. The underlying searcher is
                    // set to return results in pages of 50 and not to cache them.
                    searcher.QueryFilter = search;
                    (searcher.GetUnderlyingSearcher() as DirectorySearcher).PageSize = 50;
                    (searcher.GetUnderlyingSearcher() as DirectorySearcher).CacheResults = false;
                    using (var results = searcher.FindAll())
                    {
                        // Each principal is disposed once its contact is made.
                        IEnumerable<LIContact> foundContacts = results.Select(principal => { using (principal) return new LIContact()
                                                                                    {
                                                                                        DisplayName = principal.DisplayName, 
                                                                                        Uri = principal.GetSipUri()
                                                                                    }; });
                        // Select is lazy, so ToList reads every principal while the result set is
                        // still open. Contacts with an empty SIP URI are dropped.
                        contacts = foundContacts.Where(con => !string.IsNullOrEmpty(con.Uri)).ToList();
                    }
                }
            }

            return contacts;
        }

        /// <summary>
        /// Unlike the wildcard path, the contact is kept even when its SIP URI is empty.
        /// </summary>
        private static LIContact CreateLiContact(UserPrincipal principal)
        {
            return new LIContact()
                {
                    DisplayName = principal.DisplayName,
                    Uri = principal.GetSipUri()
                };
        }
    }
}

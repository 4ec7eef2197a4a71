/*
 * Exposes the directory user search as a service. The query passes straight to ADSearcher, and the
 * contacts it returns are wrapped in a SearchResponse.
 */
using DRANOTRA.Kernel.AD.Search.Service;
using DRANOTRA.Kernel.Common.AD.Contracts;

namespace DRANOTRA.Kernel.AD.Search.Service
{
    public class SearchService : ISearchService
    {
        public SearchResponse SearchUser(string query)
        {
            return new SearchResponse
                       {
                           Contacts = ADSearcher.SearchUsers(query)
                       };
        }
    }
}

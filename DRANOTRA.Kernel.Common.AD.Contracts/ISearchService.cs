/*
 * WCF service contract with one operation that takes a query string and returns a SearchResponse
 * of contacts.
 */
using System;
using System.ServiceModel;

namespace DRANOTRA.Kernel.Common.AD.Contracts
{
    [ServiceContract]
    public interface ISearchService
    {
        [OperationContract]
        SearchResponse SearchUser(String query);
    }

}

/*
 * Pins each ClientRequest keyword constant to its exact text.
 */
using TORTEZA.SysMessagingItems;
using Xunit;

namespace PrinoVex.VHDStorage.Tests
{
    public class ClientRequestTests
    {
        [Fact]
        public void Keywords_AreExactlyTheStringsAReceiverMatches()
        {
            // Both arrays are compared position by position, so a mismatch points to the keyword
            // that changed.
            Assert.Equal(
                new[] { ":INDEX", ":ResetVariables", ":LoadDll", ":Search", ":CreateInstance", ":IsSearchObjectInstantiated", ":GetListOfFieldsForIndexing", ":GetDllNameAndCategoryFromXmlFile", ":PARAMS" },
                new[] { ClientRequest.INDEX, ClientRequest.RESET, ClientRequest.LOAD_DLL, ClientRequest.SEARCH, ClientRequest.CREATE, ClientRequest.IS_INSTANTIATED, ClientRequest.GETLIST_OF_FIELDS, ClientRequest.GETLIST_FROM_XML, ClientRequest.PARAMS });
        }
    }
}

/*
 * Defines the shared string constant HeaderSiteId, whose value is SiteId.
 */
namespace TorbeTix.EdgeGateway.Common.Constants
{
    public static class StringConstants
    {
        public const string HeaderSiteId = "SiteId";
    }
}

using System.Net;

namespace Bgp
{
    /// <summary>
    /// The web client that callers create for their downloads; it adds nothing to WebClient.
    /// </summary>
    public class ExtendedWebClient : WebClient
    {
    }
}

using System.Web.Services;
using System.Web.Services.Protocols;

namespace DBServiceClient.DBClient
{
    /// <summary>
    /// SOAP client proxy of the server's Services/DBService.asmx. App sets only its Url.
    /// </summary>
    [WebServiceBinding(Name = "DBServiceSoap", Namespace = "http://tempuri.org/")]
    public class DBService : SoapHttpClientProtocol
    {
    }
}

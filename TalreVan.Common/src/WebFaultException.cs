/*
 * Exceptions that carry an HTTP status code and use its enum name as the message, so a 404
 * produces NotFound. The generic subclass also keeps a typed detail value.
 */
namespace TalreVan.Common
{
    public class WebFaultException<T> : WebFaultException
    {
        public WebFaultException(T detail, System.Net.HttpStatusCode statusCode) : base(statusCode)
        {
            Detail = detail;
        }

        public T Detail { get; }
    }
}

namespace TalreVan.Common
{
    public class WebFaultException : System.Exception
    {
        public WebFaultException(System.Net.HttpStatusCode statusCode) : base(statusCode.ToString())
        {
            StatusCode = statusCode;
        }

        public System.Net.HttpStatusCode StatusCode { get; }
    }
}

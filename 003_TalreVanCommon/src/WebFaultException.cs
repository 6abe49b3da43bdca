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

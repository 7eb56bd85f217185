using System.Net;

namespace TORSATRA.Microservice.Common.Exceptions
{
    /// <summary>
    /// An error with the status and message code to answer with; Message is the message code and
    /// Value, when set, is sent as the response's data.
    /// </summary>
    public class AppException : Exception
    {
        public HttpStatusCode StatusCode { get; }
        public object? Value { get; }

        public AppException(HttpStatusCode statusCode, string messageCode, object? value = null) : base(messageCode)
        {
            StatusCode = statusCode;
            Value = value;
        }
    }
}

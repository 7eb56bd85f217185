using System.Net;

namespace TORSATRA.Microservice.Common.Exceptions
{
    /// <summary>
    /// An unexpected error, answered as 500 with only the error code that the log carries.
    /// </summary>
    public class InternalException : AppException
    {
        public InternalException(string code) : base(HttpStatusCode.InternalServerError, "COMMON_INTERNAL_SERVER_ERROR", code)
        {
        }
    }
}

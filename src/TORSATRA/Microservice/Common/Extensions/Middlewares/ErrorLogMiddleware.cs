/*
 * Wraps the rest of the pipeline so that any exception other than an AppException is logged, sent
 * to a logging endpoint and replaced by an InternalException that carries only a generated error
 * code. AppException instances are rethrown unchanged. UseErrorLogMiddleware registers the class.
 * The services come in as InvokeAsync parameters, so they are resolved for each request rather
 * than held by the middleware.
 */
namespace TORSATRA.Microservice.Common.Extensions.Middlewares
{
    using TORSATRA.Microservice.Common.Exceptions;
    using TORSATRA.Microservice.Common.Helpers.SessionHelpers;
    using TORSATRA.Microservice.Common.Helpers.WebApplicationHelpers;
    using TORSATRA.Microservice.Common.Services.Interfaces;

    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;

    using Newtonsoft.Json;

    public class ErrorLogMiddleware
    {
        private readonly RequestDelegate _next;

        public ErrorLogMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context, ILogger<ErrorLogMiddleware> logger, ISessionService sessionService, IConfiguration configuration, IMicroserviceService microserviceService)
        {
            // Created before the downstream pipeline runs, so it is built even for requests that
            // succeed.
            var errorLog = await LoggingHelper.CreateAppLog(context);
            
            try
            {
                await _next(context);
            }
            catch (Exception exception)
            {
                if (exception is not AppException)
                {
                    errorLog.Message = exception.Message;
                    errorLog.StatusCode = StatusCodes.Status500InternalServerError;
                    // The code is the current local time formatted with the configured template,
                    // so failures that fall within the same smallest unit of that template get the
                    // same code.
                    errorLog.Code = DateTime.Now.ToString(configuration["ErrorCodeTemplate"]);

                    logger.LogError(exception, JsonConvert.SerializeObject(errorLog));

                    // After give up error code, you can send error log to error log account
                    
                    try
                    {
                        // A failure here is caught and logged separately, so the original
                        // exception is still converted below rather than replaced by the logging
                        // error.
                        await microserviceService.SendAsync(configuration["LoggingEndpoints:CreateAppLog"], errorLog, "application/json");
                    }
                    catch (Exception internalException)
                    {
                        // Error internal log

                        var internalErrorLog = await LoggingHelper.CreateAppLog(context);
            
                        internalErrorLog.Message = internalException.Message;
                        internalErrorLog.StatusCode = StatusCodes.Status500InternalServerError;
                        internalErrorLog.Code = DateTime.Now.ToString(configuration["ErrorCodeTemplate"]);

                        logger.LogError(internalException, JsonConvert.SerializeObject(internalErrorLog));
                    }

                    // The client sees only this code, which equals the Code of the logged entry
                    // and links the visible error to the full log.
                    throw new InternalException(errorLog.Code!);
                }
                else
                {
                    throw;
                }
            }
        }
    }

    public static class ErrorLogMiddlewareExtensions
    {
        public static IApplicationBuilder UseErrorLogMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ErrorLogMiddleware>();
        }
    }
}

/*
 * Checks each request's system token when the "UseSystemAuthentication" setting is true, then
 * passes the request on; the extension method registers this in the pipeline.
 */
using TORSATRA.Microservice.Common.Helpers.SessionHelpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace TORSATRA.Microservice.Common.Extensions.Middlewares;
public class SystemAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public SystemAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// The session service and configuration arrive per request as Invoke parameters rather than
    /// through the constructor.
    /// </summary>
    public async Task Invoke(HttpContext context, ISessionService sessionService, IConfiguration configuration)
    {
        // bool.Parse throws if the setting is missing or not "true"/"false".
        if(bool.Parse(configuration["UseSystemAuthentication"]))
            await sessionService.ReadSystemToken();
        await _next(context);
    }
}

public static class SystemAuthenticationMiddlewareExtensions
{
    public static IApplicationBuilder UseSystemAuthenticationMiddleware(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<SystemAuthenticationMiddleware>();
    }
}

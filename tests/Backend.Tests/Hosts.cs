/*
 * Test scaffolding that runs the library inside a real ASP.NET Core app. StartAsync builds an app
 * with fixed settings and the library's session, endpoint-cache and microservice services. It lets
 * the caller add middleware and routes, then starts the app either in memory on the test server or
 * on Kestrel at a free local port. StartListenerAsync uses it to stand up a service that puts
 * every POST it receives on a channel, so a test can await what another service sent, including
 * its System-Token header.
 */
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using TORSATRA.Microservice.Common.Consts;
using TORSATRA.Microservice.Common.Helpers.SessionHelpers;
using TORSATRA.Microservice.Common.Services.Interfaces;
using TORSATRA.Microservice.Common.Services.Services;

namespace Backend.Tests;

/// <summary>
/// One POST as the listener saw it: the path, the System-Token header and the raw body.
/// </summary>
public record Received(string Path, string SystemToken, string Body);

/// <summary>
/// Web apps that join the library's services and middlewares as a microservice does: on the test
/// server, or on Kestrel at 127.0.0.1 where the library's shared HttpClient must reach them.
/// </summary>
public static class Hosts
{
    /// <summary>
    /// The defaults keep system authentication off, give tokens 60 seconds of life, and map the
    /// CreateAppLog logging endpoint to the cache key of the same name.
    /// </summary>
    public static async Task<WebApplication> StartAsync(Action<WebApplication> configure, bool kestrel = false, Dictionary<string, string?>? settings = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApplicationName"] = "orders",
            ["ErrorCodeTemplate"] = "yyyyMMddHHmmssfff",
            ["UseSystemAuthentication"] = "false",
            ["SystemEncryptKey"] = HelperTests.Key,
            ["SystemEncryptIV"] = HelperTests.IV,
            ["SystemTokenLifeTime"] = "60",
            ["LoggingEndpoints:CreateAppLog"] = "CreateAppLog",
        });
        // Added after the defaults, so any key given here overrides the default with the same
        // name.
        builder.Configuration.AddInMemoryCollection(settings ?? new());
        // Port 0 lets the OS choose a free port, so parallel Kestrel hosts do not collide.
        if (kestrel)
            builder.WebHost.UseUrls("http://127.0.0.1:0");
        else
            builder.WebHost.UseTestServer();
        builder.Services.AddMemoryCache();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<ISessionService, SessionService>();
        builder.Services.AddScoped<ICacheEndpointService, CacheEndpointService>();
        builder.Services.AddScoped<IMicroserviceService, MicroserviceService>();
        var app = builder.Build();
        // Runs before StartAsync, so middleware and routes are in place before the first request.
        configure(app);
        await app.StartAsync();
        return app;
    }

    public static string Url(this WebApplication app) => app.Urls.First();

    /// <summary>
    /// A Kestrel app that records each POST to the path and answers 200.
    /// </summary>
    public static async Task<(WebApplication App, ChannelReader<Received> Received)> StartListenerAsync(string path)
    {
        // The channel is unbounded, so the handler's write never waits for a test to read it.
        var channel = Channel.CreateUnbounded<Received>();
        var app = await StartAsync(app => app.MapPost(path, async (HttpContext context) =>
        {
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            // An absent System-Token header is recorded as an empty string.
            await channel.Writer.WriteAsync(new(context.Request.Path, context.Request.Headers[BaseConst.SystemTokenHeader].ToString(), body));
        }), kestrel: true);
        return (app, channel.Reader);
    }

    public static async Task<JObject> Envelope(this HttpResponseMessage response)
    {
        // Parses the response body as a JSON object, so a test can inspect the envelope's fields.
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }
}

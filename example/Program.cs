/*
 * The library's example host: a microservice of the back end that registers the library's
 * services, registers itself with the Identity service at start, joins the three middlewares and
 * maps three routes. Start the stand-in in stubs/IdentityLogging first.
 */
using System.Text.Json;
using TORSATRA.Microservice.Common.Attributes;
using TORSATRA.Microservice.Common.Extensions.Middlewares;
using TORSATRA.Microservice.Common.Helpers.SessionHelpers;
using TORSATRA.Microservice.Common.Models.DTOs;
using TORSATRA.Microservice.Common.Services.BackgroundServices;
using TORSATRA.Microservice.Common.Services.Interfaces;
using TORSATRA.Microservice.Common.Services.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddMemoryCache();
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ISessionService, SessionService>();
builder.Services.AddScoped<ICacheEndpointService, CacheEndpointService>();
builder.Services.AddScoped<IMicroserviceService, MicroserviceService>();
builder.Services.AddHostedService<SyncEndpointsBackgroundService>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var endpoints = app.Configuration.GetSection("Endpoints").Get<List<EndpointCacheDto>>()!;
    await scope.ServiceProvider.GetRequiredService<ICacheEndpointService>().UpdateEndpoints(endpoints);
}

app.UseMiddleware<ResponseDataFormatMiddleware>();
app.UseErrorLogMiddleware();
app.UseSystemAuthenticationMiddleware();

app.MapPost("/echo", (JsonElement body) => body);
app.MapGet("/raw", [IgnoreResponseDataFormat] () => "raw text, not wrapped");
app.MapGet("/fail", string () => throw new InvalidOperationException("The example failed on purpose."));

app.Run();

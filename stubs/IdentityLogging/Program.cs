/*
 * Stand-in for the Identity and Logging services, which are not part of this project. Built on the
 * library with the system-token check on, so every token a microservice sends is checked for real.
 * It keeps in memory the services that register and the app logs they send, prints each, and
 * answers with what it holds. Nothing is stored past its run.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using TORSATRA.Microservice.Common.Extensions.Middlewares;
using TORSATRA.Microservice.Common.Helpers.SessionHelpers;
using TORSATRA.Microservice.Common.Models.DTOs;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ISessionService, SessionService>();

var app = builder.Build();

var services = new ConcurrentDictionary<string, string>();
var appLogs = new ConcurrentQueue<AppLogCreateDto>();

app.UseMiddleware<ResponseDataFormatMiddleware>();
app.UseSystemAuthenticationMiddleware();

app.MapPost(app.Configuration["IdentityPathEndpointSyncAuto"]!, (MicroserviceInfoDto info) =>
{
    services[info.Name] = info.Domain;
    Console.WriteLine($"Identity: registered {info.Name} at {info.Domain}");
    return services;
});

app.MapPost(app.Configuration["AppLogPath"]!, (AppLogCreateDto log) =>
{
    appLogs.Enqueue(log);
    Console.WriteLine($"Logging: app log {JsonConvert.SerializeObject(log)}");
    return new { Count = appLogs.Count };
});

app.Run();

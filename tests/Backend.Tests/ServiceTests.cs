/*
 * Integration tests for the shared microservice library: the response envelope, error-log
 * forwarding, system-token authentication, reading user JWTs, endpoint registration at startup,
 * and calls between services. Most tests start an in-process app through Hosts.StartAsync. Some
 * pass a flag for real Kestrel plus extra configuration. Responses are checked through the
 * Envelope helper, which exposes the wrapped body's code, messageCode, message and data. Outgoing
 * calls are captured by a listener started with Hosts.StartListenerAsync, whose received reader
 * yields each recorded request. Calls made by endpoint key work only after ICacheEndpointService
 * has been given that key's method and URL.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using TORSATRA.Microservice.Common.Attributes;
using TORSATRA.Microservice.Common.Consts;
using TORSATRA.Microservice.Common.Exceptions;
using TORSATRA.Microservice.Common.Extensions.Middlewares;
using TORSATRA.Microservice.Common.Helpers.EncryptHelpers;
using TORSATRA.Microservice.Common.Helpers.MicroserviceHelpers;
using TORSATRA.Microservice.Common.Helpers.SessionHelpers;
using TORSATRA.Microservice.Common.Models.DTOs;
using TORSATRA.Microservice.Common.Services.BackgroundServices;
using TORSATRA.Microservice.Common.Services.Interfaces;
using TORSATRA.Microservice.Identity.Models;

namespace Backend.Tests;

public class ServiceTests
{
    /// <summary>
    /// The order matters. The envelope middleware runs outermost, so it wraps whatever the
    /// error-log and system-authentication middleware write. The 500 and 401 assertions below rely
    /// on that.
    /// </summary>
    private static void UseAll(WebApplication app)
    {
        app.UseMiddleware<ResponseDataFormatMiddleware>();
        app.UseErrorLogMiddleware();
        app.UseSystemAuthenticationMiddleware();
    }

    [Fact]
    public async Task Envelope_WrapsDataOfEveryStatusNoContentAndErrors_AndLeavesIgnoredRoutesAlone()
    {
        // Only the envelope middleware is registered here, so the exception cases below show it
        // turning thrown exceptions into wrapped responses by itself.
        await using var app = await Hosts.StartAsync(app =>
        {
            app.UseMiddleware<ResponseDataFormatMiddleware>();
            app.MapGet("/json", () => new { Id = 1 });
            app.MapGet("/empty", () => Results.NoContent());
            app.MapPost("/orders", () => Results.Created("/orders/7", new { Id = 7 }));
            app.MapPost("/invalid", () => Results.BadRequest(new { Name = "required" }));
            // The AppException's status becomes the response status and its code becomes
            // messageCode. Its third argument, "A1", comes back as data.
            app.MapGet("/taken", object () => throw new AppException(HttpStatusCode.Conflict, "ORDER_TAKEN", "A1"));
            // An ordinary exception becomes a 500, and its message is copied into the envelope's
            // message field.
            app.MapGet("/boom", object () => throw new InvalidOperationException("boom"));
            // The attribute opts this route out of wrapping, so the bare string comes through
            // unchanged.
            app.MapGet("/raw", [IgnoreResponseDataFormat] () => "plain");
        });
        var client = app.GetTestClient();

        var json = await (await client.GetAsync("/json")).Envelope();
        Assert.Equal(200, (int)json["code"]!);
        Assert.Equal("COMMON_SUCCESS", (string?)json["messageCode"]);
        Assert.Equal(1, (int)json["data"]!["id"]!);

        // NoContent is turned into a 200, because the middleware writes an envelope body with
        // COMMON_NO_CONTENT.
        var empty = await client.GetAsync("/empty");
        Assert.Equal(HttpStatusCode.OK, empty.StatusCode);
        Assert.Equal("COMMON_NO_CONTENT", (string?)(await empty.Envelope())["messageCode"]);

        var created = await client.PostAsync("/orders", null);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var createdEnvelope = await created.Envelope();
        Assert.Equal("COMMON_CREATED", (string?)createdEnvelope["messageCode"]);
        Assert.Equal(7, (int)createdEnvelope["data"]!["id"]!);

        var invalid = await client.PostAsync("/invalid", null);
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        var invalidEnvelope = await invalid.Envelope();
        Assert.Equal("COMMON_BAD_REQUEST", (string?)invalidEnvelope["messageCode"]);
        Assert.Equal("required", (string?)invalidEnvelope["data"]!["name"]);

        // A route that was never mapped is still wrapped, as a 404 with COMMON_NOT_FOUND.
        var missing = await client.GetAsync("/missing");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("COMMON_NOT_FOUND", (string?)(await missing.Envelope())["messageCode"]);

        var taken = await client.GetAsync("/taken");
        Assert.Equal(HttpStatusCode.Conflict, taken.StatusCode);
        var takenEnvelope = await taken.Envelope();
        Assert.Equal("ORDER_TAKEN", (string?)takenEnvelope["messageCode"]);
        Assert.Equal("A1", (string?)takenEnvelope["data"]);

        var boom = await client.GetAsync("/boom");
        Assert.Equal(HttpStatusCode.InternalServerError, boom.StatusCode);
        var boomEnvelope = await boom.Envelope();
        Assert.Equal("COMMON_INTERNAL_SERVER_ERROR", (string?)boomEnvelope["messageCode"]);
        Assert.Equal("boom", (string?)boomEnvelope["message"]);

        Assert.Equal("plain", await client.GetStringAsync("/raw"));
    }

    [Fact]
    public async Task ErrorLog_SendsTheLogByEndpointKey_AndAnswersOnlyItsCode()
    {
        var (listener, received) = await Hosts.StartListenerAsync("/app-logs");
        await using var listenerScope = listener;
        await using var app = await Hosts.StartAsync(app =>
        {
            UseAll(app);
            app.MapPost("/fail", object () => throw new InvalidOperationException("boom"));
            app.MapGet("/forbidden", object () => throw new AppException(HttpStatusCode.Forbidden, "COMMON_FORBIDDEN"));
        });
        var endpoints = app.Services.GetRequiredService<ICacheEndpointService>();
        // The error-log middleware finds its target by the key CreateAppLog, so pointing that key
        // at the listener makes the log observable.
        await endpoints.UpdateEndpoints(new() { new() { Key = "CreateAppLog", Method = "POST", Url = listener.Url() + "/app-logs" } });
        var client = app.GetTestClient();

        var fail = await client.PostAsync("/fail?x=1", new StringContent("{\"id\":1}", Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.InternalServerError, fail.StatusCode);
        var envelope = await fail.Envelope();
        Assert.Equal("COMMON_INTERNAL_SERVER_ERROR", (string?)envelope["messageCode"]);
        // For an unhandled error, data carries the generated log code. The same code must appear
        // in the log that was sent, which lets a caller match a 500 to its log entry.
        string code = (string)envelope["data"]!;
        Assert.True(received.TryRead(out var sent));
        var log = JsonConvert.DeserializeObject<AppLogCreateDto>(sent.Body)!;
        Assert.Equal(code, log.Code);
        Assert.Equal(500, log.StatusCode);
        Assert.Equal("boom", log.Message);
        Assert.Equal("POST", log.Method);
        Assert.Equal("/fail?x=1", log.PathAndQuery);
        // The logged body is the raw request body, and the path includes the query string.
        Assert.Equal("{\"id\":1}", log.Body);

        var forbidden = await client.GetAsync("/forbidden");
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        Assert.Equal("COMMON_FORBIDDEN", (string?)(await forbidden.Envelope())["messageCode"]);

        // The key is repointed to a path the listener does not record. This shows the caller still
        // gets a 500 with a non-empty code even when the log cannot be delivered.
        await endpoints.UpdateEndpoints(new() { new() { Key = "CreateAppLog", Method = "POST", Url = listener.Url() + "/nowhere" } });
        var unsent = await client.PostAsync("/fail", null);
        Assert.Equal(HttpStatusCode.InternalServerError, unsent.StatusCode);
        Assert.NotEmpty((string)(await unsent.Envelope())["data"]!);
        // The reader is empty. That also shows the 403 from AppException above sent no log, since
        // nothing was read after it.
        Assert.False(received.TryRead(out _));
    }

    [Fact]
    public async Task SystemToken_MadeByTheSendExtensionPasses_OthersAre401()
    {
        // Kestrel is needed because these requests go over real HTTP to app.Url() rather than
        // through the test client.
        await using var app = await Hosts.StartAsync(app =>
        {
            UseAll(app);
            app.MapGet("/orders", () => "ok");
        }, kestrel: true, new() { ["UseSystemAuthentication"] = "true" });
        string url = app.Url() + "/orders?page=1";

        // The SendAsync extension encrypts a system token with the shared key and IV and attaches
        // it. Here the lifetime argument is 60.
        var passed = await new HttpRequestMessage(HttpMethod.Get, url).SendAsync(new SystemValueDto(), HelperTests.Key, HelperTests.IV, 60);
        Assert.Equal("ok", (string?)(await passed.Envelope())["data"]);

        async Task AssertUnauthorized(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            Assert.Equal("COMMON_UNAUTHORIZED", (string?)(await response.Envelope())["messageCode"]);
        }
        using var client = new HttpClient();
        await AssertUnauthorized(await client.GetAsync(url));
        // A lifetime of -1 produces a token that has already expired, so it is rejected.
        await AssertUnauthorized(await new HttpRequestMessage(HttpMethod.Get, url).SendAsync(new SystemValueDto(), HelperTests.Key, HelperTests.IV, -1));
        // A token with a valid expiry is still rejected if it names another path. The token is
        // therefore bound to the request's method and path.
        var otherPath = new SystemValueDto { Method = "GET", PathAndQuery = "/users", ExpireDate = DateTime.Now.AddMinutes(1) };
        var misdirected = new HttpRequestMessage(HttpMethod.Get, url);
        misdirected.Headers.Add(BaseConst.SystemTokenHeader, await EncryptHelper.EncryptText(HelperTests.Key, HelperTests.IV, JsonConvert.SerializeObject(otherPath)));
        await AssertUnauthorized(await client.SendAsync(misdirected));

        // The switch is read from configuration on each request, so turning it off takes effect
        // without restarting the app.
        app.Configuration["UseSystemAuthentication"] = "false";
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(url)).StatusCode);
    }

    /// <summary>
    /// Builds an unsigned JWT with the given expiry and puts it in a Bearer header. SessionService
    /// is given an empty configuration.
    /// </summary>
    private static SessionService SessionWithBearer(DateTime expires)
    {
        // Roles appears twice so the test can check that repeated claims come back as an array.
        var claims = new[] { new Claim("Username", "an"), new Claim("BuildingId", "b1"), new Claim("Roles", "admin"), new Claim("Roles", "staff"), new Claim("TokenType", "access") };
        string token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims, expires: expires));
        var context = new DefaultHttpContext();
        context.Request.Headers.Authorization = "Bearer " + token;
        return new SessionService(new HttpContextAccessor { HttpContext = context }, new ConfigurationBuilder().Build());
    }

    [Fact]
    public async Task UserToken_ClaimsAreRead_ExpiredIs401UnlessLifetimeIsNotValidated()
    {
        var session = SessionWithBearer(DateTime.UtcNow.AddMinutes(5));
        // ReadToken must run before the claim accessors are used.
        await session.ReadToken();
        Assert.Equal("an", await session.Username());
        Assert.Equal("b1", await session.BuildingId());
        Assert.Equal(new[] { "admin", "staff" }, await session.Roles());
        Assert.Equal("access", await session.TokenType());

        var expired = SessionWithBearer(DateTime.UtcNow.AddMinutes(-5));
        // An expired token makes ReadToken throw an AppException carrying 401.
        var exception = await Assert.ThrowsAsync<AppException>(() => expired.ReadToken());
        Assert.Equal(HttpStatusCode.Unauthorized, exception.StatusCode);
        await expired.ReadToken(validateLifeTime: false);
        Assert.Equal("an", await expired.Username());

        // A request with no Authorization header also makes ReadToken throw.
        var none = new SessionService(new HttpContextAccessor { HttpContext = new DefaultHttpContext() }, new ConfigurationBuilder().Build());
        await Assert.ThrowsAsync<AppException>(() => none.ReadToken());
    }

    [Fact]
    public async Task Registration_PostsNameAndDomainWithASystemToken()
    {
        var (listener, received) = await Hosts.StartListenerAsync("/microservices/sync");
        await using var listenerScope = listener;
        // ASPNETCORE_URLS is process-wide, so the old value is saved here and restored in finally.
        string? urls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        // Two URLs are given. The assertion below expects the first one to be reported as the
        // domain.
        Environment.SetEnvironmentVariable("ASPNETCORE_URLS", "http://orders.local:5080;http://orders.local:5081");
        try
        {
            var builder = Host.CreateApplicationBuilder();
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ApplicationName"] = "orders",
                ["IdentityApplicationUrl"] = listener.Url(),
                ["IdentityPathEndpointSyncAuto"] = "/microservices/sync",
                ["SystemEncryptKey"] = HelperTests.Key,
                ["SystemEncryptIV"] = HelperTests.IV,
                ["SystemTokenLifeTime"] = "60",
            });
            // The background service posts this app's name and domain to the identity URL plus the
            // sync path when the host starts.
            builder.Services.AddHostedService<SyncEndpointsBackgroundService>();
            using var host = builder.Build();
            await host.StartAsync();

            // The test waits up to ten seconds for that first post before stopping the host.
            var sent = await received.ReadAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
            await host.StopAsync();

            var info = JsonConvert.DeserializeObject<MicroserviceInfoDto>(sent.Body)!;
            Assert.Equal("orders", info.Name);
            Assert.Equal("http://orders.local:5080", info.Domain);
            // The captured system-token header is decrypted with the same key and IV. It must name
            // POST and the sync path.
            var token = JsonConvert.DeserializeObject<SystemValueDto>(await EncryptHelper.DecryptText(HelperTests.Key, HelperTests.IV, sent.SystemToken))!;
            Assert.Equal("POST", token.Method);
            Assert.Equal("/microservices/sync", token.PathAndQuery);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ASPNETCORE_URLS", urls);
        }
    }

    /// <summary>
    /// A small DTO used to round-trip JSON through a mapped POST endpoint.
    /// </summary>
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    [Fact]
    public async Task Calls_ReturnTheCalleesData_PutGetDataInTheQuery_AndThrowOnFailure()
    {
        await using var app = await Hosts.StartAsync(app =>
        {
            UseAll(app);
            app.MapPost("/items", (Item item) => new Item { Id = 7, Name = item.Name });
            app.MapGet("/search", (HttpContext context) => context.Request.QueryString.Value);
        }, kestrel: true, new() { ["UseSystemAuthentication"] = "true" });
        // A scope is created because the services are resolved from a scoped provider.
        using var scope = app.Services.CreateScope();
        var endpoints = scope.ServiceProvider.GetRequiredService<ICacheEndpointService>();
        await endpoints.UpdateEndpoints(new() { new() { Key = "CreateItem", Method = "POST", Url = app.Url() + "/items" } });
        var service = scope.ServiceProvider.GetRequiredService<IMicroserviceService>();

        // Calling by key sends the request with a system token, which the app's authentication
        // accepts. The envelope's data is unwrapped into Item.
        var item = await service.SendAsync<Item>("CreateItem", new Item { Name = "pen" });
        Assert.Equal(7, item.Id);
        Assert.Equal("pen", item.Name);

        // For GET, the data object is serialized into the query string, so "a b" arrives as
        // Q=a%20b. The endpoint echoes the raw query string back.
        Assert.Equal("?Q=a%20b", await service.SendAsync<string>(HttpMethod.Get, app.Url() + "/search", new { Q = "a b" }));

        // The unmapped path returns a 404, which surfaces to the caller as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.SendAsync(HttpMethod.Get, app.Url() + "/missing"));
    }
}

/*
 * Tests of how requests become outgoing messages and logs, run on hand-built DefaultHttpContext
 * instances rather than a server. The outgoing test covers client IP selection, query strings
 * built from an object, and the JSON, multipart and GET messages from
 * ProxyAdvancedExtensionHelper. The log tests check LoggingHelper.CreateAppLog and the gateway's
 * ErrorLogHelper.CreateLog. They cover body capture, masking of Authorization and Cookie in any
 * letter case, which uploads are listed, and that the body stays readable afterwards.
 */
using System.Net;
using System.Text;
using APIGateway.Helpers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using TORSATRA.Microservice.Common.Helpers.HttpRequestMessageHelpers;
using TORSATRA.Microservice.Common.Helpers.WebApplicationHelpers;
using TORSATRA.Microservice.Common.Models.DTOs;

namespace Backend.Tests;

public class RequestLogTests
{
    /// <summary>
    /// A form with one text field, a 5-byte file and an empty file. ContentLength is set so that
    /// CreateAppLog captures the body.
    /// </summary>
    private static async Task<DefaultHttpContext> MultipartContext()
    {
        var content = new MultipartFormDataContent
        {
            { new StringContent("Ann"), "name" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes("hello")), "report", "report.txt" },
            { new ByteArrayContent(Array.Empty<byte>()), "empty", "empty.txt" },
        };
        var context = new DefaultHttpContext();
        context.Request.Method = "POST";
        // The content type carries the generated boundary, which the form reader needs to split
        // the parts.
        context.Request.ContentType = content.Headers.ContentType!.ToString();
        context.Request.Body = new MemoryStream(await content.ReadAsByteArrayAsync());
        context.Request.ContentLength = context.Request.Body.Length;
        return context;
    }

    /// <summary>
    /// A JSON request for /orders?page=2 with an X-Trace header. Length is in characters, which
    /// equals bytes only for ASCII bodies like those used here.
    /// </summary>
    private static DefaultHttpContext JsonContext(string method, string body)
    {
        var context = new DefaultHttpContext();
        context.Request.Method = method;
        context.Request.Path = "/orders";
        context.Request.QueryString = new QueryString("?page=2");
        context.Request.ContentType = "application/json";
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
        context.Request.ContentLength = body.Length;
        context.Request.Headers["X-Trace"] = "t1";
        return context;
    }

    [Fact]
    public async Task OutgoingRequests_IpAddressUrlJsonMultipartQueryAndHeaders()
    {
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Parse("10.0.0.9");
        context.Request.Headers["X-Forwarded-For"] = "203.0.113.5";
        // A forwarded address wins over the connection's remote address.
        Assert.Equal("203.0.113.5", await ProxyAdvancedExtensionHelper.GetIpAddress(context));
        context.Request.Headers["X-Forwarded-For"] = "unknown";
        // A forwarded value of "unknown" falls back to the remote address.
        Assert.Equal("10.0.0.9", await ProxyAdvancedExtensionHelper.GetIpAddress(context));

        // The null property is left out, the space becomes %20, and property names keep their
        // case.
        Assert.Equal("http://svc/items?Page=2&Name=a%20b",
            await ProxyAdvancedExtensionHelper.CreateUrlRequest("http://svc/items", new { Page = 2, Empty = (string?)null, Name = "a b" }));

        var headers = new HeaderDictionary { ["X-Trace"] = "t1" };
        var json = await ProxyAdvancedExtensionHelper.CreateHttpRequestMessage(HttpMethod.Post, "http://svc/items", new { Name = "pen" }, "application/json", headers);
        Assert.Equal("application/json", json.Content!.Headers.ContentType!.MediaType);
        Assert.Equal("{\"Name\":\"pen\"}", await json.Content.ReadAsStringAsync());
        Assert.Equal("t1", json.Headers.GetValues("X-Trace").Single());

        IFormFile file = new FormFile(new MemoryStream(Encoding.UTF8.GetBytes("hello")), 0, 5, "Report", "report.txt");
        // An IFormFile property becomes a file part and a string becomes a field; no headers are
        // passed.
        var multipart = await ProxyAdvancedExtensionHelper.CreateHttpRequestMessage(HttpMethod.Post, "http://svc/files", new { Report = file, Title = "Q1" }, "multipart/form-data", null!);
        string multipartText = await multipart.Content!.ReadAsStringAsync();
        Assert.Contains("filename=report.txt", multipartText);
        Assert.Contains("hello", multipartText);
        Assert.Contains("Q1", multipartText);

        // For GET the data becomes the query string and the message has no content.
        var get = await ProxyAdvancedExtensionHelper.CreateHttpRequestMessage(HttpMethod.Get, "http://svc/items", new { Page = 3 }, "application/json", null!);
        Assert.Equal("http://svc/items?Page=3", get.RequestUri!.ToString());
        Assert.Null(get.Content);
    }

    [Fact]
    public async Task AppLog_CapturesBodyAndMaskedHeaders_AndLeavesTheBodyReadable()
    {
        var context = JsonContext("POST", "{\"id\":1}");
        // Lower-case header name: masking must not depend on case.
        context.Request.Headers["authorization"] = "Bearer secret";
        context.Request.Headers.Cookie = "session=secret";

        var log = (AppLogCreateDto)await LoggingHelper.CreateAppLog(context);

        Assert.Equal("/orders?page=2", log.PathAndQuery);
        Assert.Equal("POST", log.Method);
        Assert.Equal("{\"id\":1}", log.Body);
        Assert.Contains("\"X-Trace\":[\"t1\"]", log.HeaderString);
        Assert.DoesNotContain("secret", log.HeaderString);
        Assert.Contains("\"Cookie\":[\"***\"]", log.HeaderString);
        // The body still reads from its start after logging, thanks to buffering and the rewind.
        Assert.Equal("{\"id\":1}", await new StreamReader(context.Request.Body).ReadToEndAsync());
    }

    [Fact]
    public async Task AppLog_RecordsNonEmptyFilesAndFormData()
    {
        var log = (AppLogCreateDto)await LoggingHelper.CreateAppLog(await MultipartContext());

        // Only report.txt is listed, because the empty file has zero length. FileName is the form
        // field's name "report", not the file name.
        var attachment = Assert.Single(log.AttachmentLogs);
        Assert.Equal("report", attachment.FileName);
        Assert.Equal(".txt", attachment.Extension);
        Assert.Equal(5, attachment.FileSize);
        // The form is serialized as a list of Key and Value pairs, with each value as an array.
        Assert.Contains("\"Key\":\"name\",\"Value\":[\"Ann\"]", log.FormDataString);
    }

    [Fact]
    public async Task AppLog_ReadsNoBodyForGet()
    {
        // GET skips body capture even though a body and ContentLength are present.
        var log = (AppLogCreateDto)await LoggingHelper.CreateAppLog(JsonContext("GET", "{\"id\":1}"));

        Assert.Null(log.Body);
    }

    [Fact]
    public async Task GatewayErrorLog_MasksAuthorizationAndCookie_AndRecordsBodyAndFormFields()
    {
        var context = await MultipartContext();
        context.Request.Headers["authorization"] = "Bearer secret";
        context.Request.Headers["Cookie"] = "sid=1";
        context.Request.Headers["X-Trace"] = "t1";

        // Goes through the gateway's error-log helper; the assertions show each header as a single
        // Key and Value string.
        var log = await ErrorLogHelper.CreateLog(context);

        // The header keeps its lower-case key while its value is masked.
        Assert.Equal("***", log.Headers.Single(x => x.Key == "authorization").Value);
        Assert.Equal("***", log.Headers.Single(x => x.Key == "Cookie").Value);
        Assert.Equal("t1", log.Headers.Single(x => x.Key == "X-Trace").Value);
        Assert.Contains("hello", log.Body);
        Assert.Equal("Ann", log.FormDatas.Single(x => x.Key == "name").Value);
        Assert.Equal("report", Assert.Single(log.Files).FileName);
    }
}

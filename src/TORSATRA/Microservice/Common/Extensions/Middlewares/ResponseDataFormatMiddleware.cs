/*
 * Wraps each response in a JSON envelope that holds the status code, a message code, an optional
 * message and the payload, unless the endpoint carries IgnoreResponseDataFormatAttribute. The
 * downstream pipeline writes into a MemoryStream that stands in for the response body. The
 * buffered text is then read back, parsed as JSON when possible, wrapped, written back into the
 * same buffer by ModifyResponseAsync and copied to the real body. Exceptions are turned into the
 * same envelope shape, using the AppException status and message, or 500 with the exception text.
 */
namespace TORSATRA.Microservice.Common.Extensions.Middlewares
{
    using System.Net;

    using TORSATRA.Microservice.Common.Attributes;
    using TORSATRA.Microservice.Common.Exceptions;
    using TORSATRA.Microservice.Common.Helpers.SessionHelpers;
    using TORSATRA.Microservice.Common.Helpers.ValidateHelpers;
    using TORSATRA.Microservice.Common.Models.DTOs;

    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Features;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    public class ResponseDataFormatMiddleware
    {
        private readonly RequestDelegate _next;

        public ResponseDataFormatMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context, ISessionService sessionService)
        {
            // Endpoint metadata exists only once routing has picked an endpoint. When it is null,
            // no attribute is found and the response is formatted.
            var endpoint = context.Features.Get<IEndpointFeature>()?.Endpoint;
            var ignoreFormatAttribute = endpoint?.Metadata.GetMetadata<IgnoreResponseDataFormatAttribute>();

            if (ignoreFormatAttribute != null)
            {
                await _next(context);
            }
            else
            {
                // Buffering lets the body be read and replaced before anything reaches the client.
                using var newBody = new MemoryStream();

                var originalBody = context.Response.Body;

                try
                {
                    context.Response.Body = newBody;

                    await _next(context);

                    object response;

                    // Every status but 204 keeps its code and its body. 200 gets message code
                    // COMMON_SUCCESS, any other one a code named after the status, e.g.
                    // COMMON_CREATED for 201, COMMON_BAD_REQUEST for 400 or COMMON_NOT_FOUND for 404.
                    if (context.Response.StatusCode != StatusCodes.Status204NoContent)
                    {
                        // A status with no named HttpStatusCode member falls back to its number,
                        // e.g. 299 gives COMMON_299.
                        var messageCode = context.Response.StatusCode == StatusCodes.Status200OK ? "COMMON_SUCCESS" : "COMMON_" +
                            new SnakeCaseNamingStrategy().GetPropertyName(((HttpStatusCode)context.Response.StatusCode).ToString(), false).ToUpperInvariant();

                        // Downstream writes leave the position at the end, so without seeking back
                        // the reader would see an empty body.
                        newBody.Seek(0, SeekOrigin.Begin);

                        // The reader is never disposed; disposing it would also close newBody,
                        // which is still written and copied below.
                        var bodyText = await new StreamReader(newBody).ReadToEndAsync();

                        if (!ValidateHelper.IsNullOrEmpty(bodyText))
                        {
                            object? data;

                            // Parsing valid JSON lets it nest as an object in Data instead of as
                            // an escaped string, e.g. {"id":1} stays an object, while plain text
                            // such as ok stays a string.
                            if (ValidateHelper.IsValidJson(bodyText))
                                data = JsonConvert.DeserializeObject(bodyText);
                            else
                                data = bodyText;

                            response = CreateDataResponse(context.Response.StatusCode, messageCode, data);
                        }
                        else
                        {
                            response = CreateResponse(context.Response.StatusCode, messageCode);
                        }
                    }
                    else
                    {
                        // A 204 response may not carry a body, so it becomes 200 because an
                        // envelope is written.
                        context.Response.StatusCode = StatusCodes.Status200OK;

                        response = CreateDataResponse(StatusCodes.Status200OK, "COMMON_NO_CONTENT", null);
                    }

                    // Response.Body is still newBody here, so the envelope replaces the buffered
                    // content in memory.
                    await ModifyResponseAsync(context.Response, response);

                    // ModifyResponseAsync leaves the position at the end, and rewinding makes the
                    // copy start at the first byte.
                    context.Response.Body.Seek(0, SeekOrigin.Begin);

                    await newBody.CopyToAsync(originalBody);
                }
                catch (Exception ex)
                {
                    var contractResolver = new DefaultContractResolver
                    {
                        NamingStrategy = new CamelCaseNamingStrategy()
                    };

                    object? data = null;

                    if (ex is AppException appEx)
                    {
                        object responseAppEx;

                        if (!ValidateHelper.IsNullOrEmpty(appEx.Value))
                        {
                            data = appEx.Value;

                            // The AppException Message serves as the message code, and its Value
                            // becomes Data when it is not empty.
                            responseAppEx = CreateDataResponse((int)appEx.StatusCode, appEx.Message, data);
                        }
                        else
                        {
                            responseAppEx = CreateResponse((int)appEx.StatusCode, appEx.Message);
                        }

                        context.Response.StatusCode = (int)appEx.StatusCode;

                        // The original stream must be restored before writing, because on this
                        // path the buffer is never copied out and anything buffered before the
                        // throw is dropped.
                        context.Response.Body = originalBody;
                        context.Response.ContentType = "application/json";
                        await context.Response.WriteAsync(JsonConvert.SerializeObject(responseAppEx, new JsonSerializerSettings
                        {
                            ContractResolver = contractResolver,
                            Formatting = Formatting.Indented
                        }
                        ));
                    }
                    else
                    {
                        context.Response.StatusCode = StatusCodes.Status500InternalServerError;

                        // Any other failure reports 500, with the exception text as Message.
                        var responseEx = CreateResponse(StatusCodes.Status500InternalServerError, "COMMON_INTERNAL_SERVER_ERROR", ex.Message);

                        context.Response.Body = originalBody;
                        context.Response.ContentType = "application/json";
                        await context.Response.WriteAsync(JsonConvert.SerializeObject(responseEx, new JsonSerializerSettings
                        {
                            ContractResolver = contractResolver,
                            Formatting = Formatting.Indented
                        }
                        ));
                    }
                }
            }
        }

        private async Task ModifyResponseAsync(HttpResponse response, object newBody)
        {
            var stream = response.Body;

            using var reader = new StreamReader(stream, leaveOpen: true);

            var contractResolver = new DefaultContractResolver()
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            };

            var modifiedResponse = JsonConvert.SerializeObject(newBody, new JsonSerializerSettings
            {
                ContractResolver = contractResolver,
                Formatting = Formatting.Indented
            });

            // Truncating first removes the buffered downstream output, so a shorter envelope
            // leaves no old bytes after it.
            stream.SetLength(0);

            using var writer = new StreamWriter(stream, leaveOpen: true);

            await writer.WriteAsync(modifiedResponse);

            await writer.FlushAsync();

            // After the write the stream length is the byte size of the envelope, so
            // Content-Length matches what is copied out.
            response.ContentLength = stream.Length;
        }

        /// <summary>
        /// Carries a Data member, which is null in the no-content case.
        /// </summary>
        private object CreateDataResponse(int statusCode, string messageCode, object? data, string? message = null)
        {
            return new DataResponseDto<object?>()
            {
                Code = statusCode,

                MessageCode = messageCode,

                Message = message,

                Data = data
            };
        }

        /// <summary>
        /// Envelope without Data, used when the body is empty or the AppException has no value.
        /// </summary>
        private object CreateResponse(int statusCode, string messageCode, string? message = null)
        {
            return new ResponseDto()
            {
                Code = statusCode,

                MessageCode = messageCode,

                Message = message
            };
        }
    }
}

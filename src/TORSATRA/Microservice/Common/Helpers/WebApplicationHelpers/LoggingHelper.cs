/*
 * Builds a log record of the current HTTP request: path and query, method, content type and
 * headers with credential headers masked. For methods other than GET, HEAD, DELETE and TRACE it
 * also records the raw body, and for multipart forms it records the form fields and file metadata.
 * The body is buffered and rewound, so code that runs later still sees it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TORSATRA.Microservice.Common.Models.DTOs;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using PluralizeService.Core;

namespace TORSATRA.Microservice.Common.Helpers.WebApplicationHelpers
{
    public static class LoggingHelper
    {
        public static async Task<AppLogDto> CreateAppLog(HttpContext context)
        {
            var request = context.Request;

            var errorLog = new AppLogCreateDto();
            errorLog.PathAndQuery = request.GetEncodedPathAndQuery();
            errorLog.Method = request.Method;
            errorLog.ContentType = request.ContentType;
            // Only methods that usually carry a body are inspected, and the rest skip body and
            // form reading entirely.
            if (!HttpMethods.IsGet(request.Method) &&
                !HttpMethods.IsHead(request.Method) &&
                !HttpMethods.IsDelete(request.Method) &&
                !HttpMethods.IsTrace(request.Method))
            {
                // A null ContentLength, as with a chunked body, compares false here, so a body
                // with no length header is not captured.
                if (request.Body != null && request.ContentLength > 0)
                {
                    // Buffering makes the body seekable, so resetting Position to 0 after reading
                    // lets later readers such as model binding read it again from the start.
                    request.EnableBuffering();

                    errorLog.Body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    context.Request.Body.Position = 0;
                }

                if (request.ContentType != null && request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && request.Form.Count > 0)
                {
                    foreach (var file in request.Form.Files)
                    {
                        // Zero-length files are left out of the attachment list.
                        if (file.Length > 0)
                        {
                            var attachmentRequest = new AttachmentLogCreateDto();
                            attachmentRequest.FileName = file.Name;
                            attachmentRequest.ContentType = file.ContentType;
                            attachmentRequest.FileSize = file.Length;
                            attachmentRequest.Extension = Path.GetExtension(file.FileName);
                            errorLog.AttachmentLogs.Add(attachmentRequest);
                        }
                    }
                    errorLog.FormDataString = JsonConvert.SerializeObject(request.Form);
                }
            }
            // Masked headers are swapped for a single "***" value before serialization, so their
            // real values never reach the header string.
            errorLog.HeaderString = JsonConvert.SerializeObject(request.Headers.ToDictionary(header => header.Key, header =>
                IsMaskedHeader(header.Key) ? new StringValues("***") : header.Value));
            return errorLog;
        }

        /// <summary>
        /// Whether a header's value is logged as "***": Authorization and Cookie, in any case.
        /// </summary>
        public static bool IsMaskedHeader(string key)
        {
            return string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "Cookie", StringComparison.OrdinalIgnoreCase);
        }
    }
}

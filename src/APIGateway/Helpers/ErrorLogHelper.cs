/*
 * Builds an ErrorLogDto snapshot of an incoming HTTP request for error logging. It records path
 * with query, method and content type, then the raw body text for methods that may carry a body,
 * then multipart file metadata and form fields, and finally every header with sensitive values
 * masked. The single method reads the request body, so it rewinds the stream afterwards.
 */
using TORSATRA.Microservice.Common.Helpers.WebApplicationHelpers;
using TORSATRA.Microservice.Common.Models.DTOs;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using System;
using System.IO;
using System.Threading.Tasks;

namespace APIGateway.Helpers
{
    public static class ErrorLogHelper
    {
        public static async Task<ErrorLogDto> CreateLog(HttpContext context)
        {
            var request = context.Request;
            var errorLog = new ErrorLogDto();
            errorLog.PathAndQuery = request.GetEncodedPathAndQuery();
            errorLog.Method = request.Method;
            errorLog.ContentType = request.ContentType;
            // Only methods other than GET, HEAD, DELETE and TRACE have their body read, so a POST
            // or PUT body is captured but a GET body never is.
            if (!HttpMethods.IsGet(request.Method) &&
                !HttpMethods.IsHead(request.Method) &&
                !HttpMethods.IsDelete(request.Method) &&
                !HttpMethods.IsTrace(request.Method))
            {
                if (request.Body != null)
                {
                    // Buffered and rewound, so the form below can still be read from the body.
                    request.EnableBuffering();
                    using (var reader = new StreamReader(request.Body, leaveOpen: true))
                    {
                        errorLog.Body = await reader.ReadToEndAsync();
                    }
                    // Rewinding lets the form parsing below and any later reader of the request
                    // start from the first byte again.
                    request.Body.Position = 0;
                }
                // A multipart request gets both its raw body text and the parsed structure, so the
                // same content can appear twice in the log.
                if (request.ContentType != null && request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                {
                    if (request.Form.Count > 0)
                    {
                        foreach (var file in request.Form.Files)
                        {
                            // Zero-length file parts, such as an empty file input, are left out of
                            // Files.
                            if (file.Length > 0)
                            {
                                var attachmentRequest = new AttachmentLogDto();
                                // FileName takes the form field name, while Extension comes from
                                // the uploaded file's own name.
                                attachmentRequest.FileName = file.Name;
                                attachmentRequest.ContentType = file.ContentType;
                                attachmentRequest.FileSize = file.Length;
                                attachmentRequest.Extension = Path.GetExtension(file.FileName);
                                errorLog.Files.Add(attachmentRequest);
                            }
                        }
                        foreach (var item in request.Form.Keys)
                        {
                            var value = request.Form[item];
                            var dictionaryRequest = new DictionaryLogDto();
                            dictionaryRequest.Key = item;
                            dictionaryRequest.Value = value;
                            errorLog.FormDatas.Add(dictionaryRequest);
                        }
                    }
                }
            }
            foreach (var item in request.Headers)
            {
                var dictionaryRequest = new DictionaryLogDto();
                dictionaryRequest.Key = item.Key;
                // Masked headers still appear in the list by name; only their value is replaced.
                if (LoggingHelper.IsMaskedHeader(item.Key))
                {
                    dictionaryRequest.Value = "***";
                }
                else
                {
                    dictionaryRequest.Value = item.Value;
                }
                errorLog.Headers.Add(dictionaryRequest);
            }
            return errorLog;
        }
    }
}

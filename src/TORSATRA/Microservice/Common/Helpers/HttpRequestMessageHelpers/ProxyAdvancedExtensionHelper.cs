/*
 * Builds outgoing proxy requests from an incoming ASP.NET Core context. It can resolve the
 * caller's IP address and turn an object's public properties into a query string or a request
 * body. CreateHttpRequestMessage copies headers, then picks a body or query string from the HTTP
 * method and content type, reusing CreateUrlRequest for GET and DELETE.
 */
using System.Net.Http.Headers;
using System.Text;
using TORSATRA.Microservice.Common.Helpers.ValidateHelpers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace TORSATRA.Microservice.Common.Helpers.HttpRequestMessageHelpers;
public static class ProxyAdvancedExtensionHelper
{
	/// <summary>
	/// Prefers the first X-Forwarded-For value and falls back to the socket's remote address, which
	/// may be null.
	/// </summary>
	public static async Task<string> GetIpAddress(HttpContext context)
	{
		string ipAddress;
		try
		{
			ipAddress = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();

			// A value longer than 45 characters exceeds the longest textual IPv6 address, so it is
			// treated as unusable.
			if (string.IsNullOrEmpty(ipAddress) || ipAddress.ToLower() == "unknown" || ipAddress.Length > 45)
				ipAddress = context.Connection.RemoteIpAddress?.ToString();
		}
		catch(Exception ex)
		{
			// Errors are not rethrown; the message becomes the returned string.
			ipAddress = "Invalid IP:" + ex.Message;
		}

		return await Task.FromResult(ipAddress);
	}

	/// <summary>
	/// Appends each property with a value as an escaped name=value pair, in reflection order; for
	/// Id=5 and Name "a b" the result is url?Id=5&amp;Name=a%20b.
	/// </summary>
	public static async Task<string> CreateUrlRequest(string url, object data)
	{
		var propertyInfos = data.GetType().GetProperties();
		var query = new StringBuilder();
		foreach (var propertyInfo in propertyInfos)
		{
			var value = propertyInfo.GetValue(data, null);
			if (!value.IsNullOrEmpty())
			{
				query.Append(query.IsNullOrEmpty() ? "?" : "&");
				query.AppendFormat("{0}={1}", propertyInfo.Name, Uri.EscapeDataString(value.ToString()));
			}
		}
		url += query.ToString();

		return await Task.FromResult(url);
	}

	public static async Task<HttpRequestMessage> CreateHttpRequestMessage(HttpMethod method, string url, object data, string contentType, HeaderDictionary headers)
	{
		var requestMessage = new HttpRequestMessage();

		if (!headers.IsNullOrEmpty())
		{
			foreach (var header in headers)
			{
				// Headers are added without format checks, so values the typed header API would
				// reject still pass through.
				if (!requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
				{
					requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
				}
			}
		}

		// Handle content for POST and PUT methods
		if (method == HttpMethod.Post || (method == HttpMethod.Put && data != null))
		{
			// A multipart body is built only when data exists; any other content type leaves the
			// request without a body.
			if (contentType == "multipart/form-data" && data != null)
			{
				var multipartContent = new MultipartFormDataContent();
				var propertyInfos = data.GetType().GetProperties();

				foreach (var propertyInfo in propertyInfos)
				{
					var value = propertyInfo.GetValue(data, null);
					if (value != null)
					{
						// Check if the value is a file (e.g., IFormFile type)
						if (propertyInfo.PropertyType == typeof(IFormFile))
						{
							// Only properties declared exactly as IFormFile are streamed as files,
							// with their original file name.
							var file = value as IFormFile;
							var fileContent = new StreamContent(file.OpenReadStream());

							multipartContent.Add(fileContent, propertyInfo.Name, file.FileName); // Add file directly
						}
						else
						{
							multipartContent.Add(new StringContent(value.ToString()), propertyInfo.Name); // Add as regular form data
						}
					}
				}

				requestMessage.Content = multipartContent;
			}
			else if (contentType == "application/json")
			{
				requestMessage.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
				requestMessage.Content.Headers.ContentType = new MediaTypeWithQualityHeaderValue("application/json");
			}
		}

		// GET and DELETE carry data in the query string instead of a body.
		if((method == HttpMethod.Get || method == HttpMethod.Delete) && data != null)
		{
			url = await CreateUrlRequest(url, data);	
		}	

		requestMessage.Method = method;
		// The Uri constructor requires an absolute URL here and throws for a relative one.
		requestMessage.RequestUri = new Uri(url);

		return await Task.FromResult(requestMessage);
	}
}

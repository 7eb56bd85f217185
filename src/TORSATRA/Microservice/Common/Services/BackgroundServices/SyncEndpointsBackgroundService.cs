/*
 * Runs once at host startup to register this service with an identity endpoint. It waits for the
 * application-started signal, then builds the target URL from two configuration values. It posts
 * the configured application name and the first ASP.NET Core listening URL. The request goes out
 * through a helper that takes the system encryption key, IV and token lifetime from configuration.
 * Any failure is only logged, and the loop exits after a single attempt.
 */
using TORSATRA.Microservice.Common.Helpers.MicroserviceHelpers;
using TORSATRA.Microservice.Common.Helpers.HttpRequestMessageHelpers;
using TORSATRA.Microservice.Common.Models.DTOs;
using TORSATRA.Microservice.Identity.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TORSATRA.Microservice.Common.Services.BackgroundServices
{
    public class SyncEndpointsBackgroundService : BackgroundService
    {
        private readonly ILogger<SyncEndpointsBackgroundService> _logger;
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly IConfiguration _configuration;

        public SyncEndpointsBackgroundService(ILogger<SyncEndpointsBackgroundService> logger, IHostApplicationLifetime hostApplicationLifetime, IConfiguration configuration)
        {
            _logger = logger;
            _hostApplicationLifetime = hostApplicationLifetime;
            _configuration = configuration;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await WaitForApplicationStarted();

                    string url = _configuration["IdentityApplicationUrl"] + _configuration["IdentityPathEndpointSyncAuto"];

                    string[] applicationUrls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS").Split(";");
                    MicroserviceInfoDto payload = new()
                    {
                        Name = _configuration["ApplicationName"],
                        Domain = applicationUrls.Length > 0 ? applicationUrls[0] : null
                    };

                    HttpRequestMessage requestMessage = await ProxyAdvancedExtensionHelper.CreateHttpRequestMessage(HttpMethod.Post, url, payload, "application/json", null);
                    // int.Parse throws when SystemTokenLifeTime is missing or not numeric, which
                    // also lands in the catch.
                    await requestMessage.SendAsync(new SystemValueDto(), _configuration["SystemEncryptKey"], _configuration["SystemEncryptIV"], int.Parse(_configuration["SystemTokenLifeTime"]));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                }
                // Leaves the loop after one attempt whether it succeeded or failed, so
                // registration is never retried.
                break;
            }
        }

        private Task WaitForApplicationStarted()
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the host's ApplicationStarted callback.
            var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // If the application has already started, Register invokes the callback immediately,
            // so the task still completes.
            _hostApplicationLifetime.ApplicationStarted.Register(() => completionSource.TrySetResult());
            return completionSource.Task;
        }
    }
}

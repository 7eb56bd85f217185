/*
 * Holds what was read from the current request's two tokens. ReadSystemToken decrypts the
 * System-Token header into a SystemValueDto using the configured SystemEncryptKey and
 * SystemEncryptIV. When verifying, it throws 401 unless the token is unexpired and names this
 * request's method and path. ReadToken parses the bearer JWT's claims into a TokenValueDto. The
 * accessors only return stored fields, so they give null until the matching read has run and again
 * after Clear. Each read overwrites its own pair of fields and leaves the other pair untouched.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using TORSATRA.Microservice.Common.Consts;
using TORSATRA.Microservice.Common.Exceptions;
using TORSATRA.Microservice.Common.Helpers.EncryptHelpers;
using TORSATRA.Microservice.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace TORSATRA.Microservice.Common.Helpers.SessionHelpers
{
    /// <summary>
    /// Reads the current request's system token and user token once, and answers from what was read.
    /// </summary>
    public class SessionService : ISessionService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Set by ReadSystemToken even when the header then fails to decrypt.
        /// </summary>
        private string? _systemToken;
        private SystemValueDto? _systemValue;
        /// <summary>
        /// Set by ReadToken to the text after "Bearer ", or to null for any other header.
        /// </summary>
        private string? _token;
        private TokenValueDto? _tokenValue;

        public SessionService(IHttpContextAccessor httpContextAccessor, IConfiguration configuration)
        {
            _httpContextAccessor = httpContextAccessor;
            _configuration = configuration;
        }

        public Task<string> SystemToken() => Task.FromResult(_systemToken!);
        /// <summary>
        /// Null when no system token was read or when it could not be decrypted.
        /// </summary>
        public Task<string> UserId() => Task.FromResult(_systemValue?.UserId!);
        public Task<string> PathAndQuery() => Task.FromResult(_systemValue?.PathAndQuery!);
        public Task<string> Method() => Task.FromResult(_systemValue?.Method!);
        /// <summary>
        /// The only accessor with a nullable type; it is null in the same cases as the others.
        /// </summary>
        public Task<DateTime?> ExpireDate() => Task.FromResult(_systemValue?.ExpireDate);
        public Task<string> Token() => Task.FromResult(_token!);
        public Task<string> TokenType() => Task.FromResult(_tokenValue?.TokenType!);
        public Task<string> Username() => Task.FromResult(_tokenValue?.Username!);
        public Task<List<string>> Roles() => Task.FromResult(_tokenValue?.Roles!);
        public Task<string> BuildingId() => Task.FromResult(_tokenValue?.BuildingId!);

        /// <summary>
        /// Reads the bearer token of the Authorization header as a JWT; its claims are named as
        /// the members of TokenValueDto.
        /// </summary>
        public Task ReadToken(bool validateLifeTime = true)
        {
            string? authorization = _httpContextAccessor.HttpContext?.Request.Headers.Authorization.FirstOrDefault();
            // For "bearer abc.def" the prefix match ignores case and [7..] leaves "abc.def". Any
            // other scheme, or no header, leaves _token null, and the next check refuses it.
            _token = authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true ? authorization[7..].Trim() : null;

            var handler = new JwtSecurityTokenHandler();
            // CanReadToken only checks the compact JWT form, so an absent or malformed token is
            // refused before ReadJwtToken could throw.
            if (_token == null || !handler.CanReadToken(_token))
                throw Unauthorized();

            JwtSecurityToken jwt = handler.ReadJwtToken(_token);
            // ValidTo is in UTC, so it is compared with UtcNow. Pass false to read the claims of
            // an expired token.
            if (validateLifeTime && jwt.ValidTo < DateTime.UtcNow)
                throw Unauthorized();

            // A missing claim yields null. Roles instead gathers every claim of that type, giving
            // an empty list when there are none.
            string Claim(string type) => jwt.Claims.FirstOrDefault(x => x.Type == type)?.Value!;
            _tokenValue = new TokenValueDto
            {
                Username = Claim(nameof(TokenValueDto.Username)),
                BuildingId = Claim(nameof(TokenValueDto.BuildingId)),
                Roles = jwt.Claims.Where(x => x.Type == nameof(TokenValueDto.Roles)).Select(x => x.Value).ToList(),
                TokenType = Claim(nameof(TokenValueDto.TokenType))
            };
            return Task.CompletedTask;
        }

        /// <summary>
        /// Decrypts the system-token header into a SystemValueDto. With verify, a token that is
        /// missing, unreadable, expired or made for another method or path is refused.
        /// </summary>
        public async Task ReadSystemToken(bool verify = true)
        {
            HttpRequest request = _httpContextAccessor.HttpContext!.Request;
            _systemToken = request.Headers[BaseConst.SystemTokenHeader].FirstOrDefault();
            // Reset first so that a value from an earlier read does not survive a failed
            // decryption.
            _systemValue = null;

            try
            {
                // A missing header passes null here, and that failure is swallowed like any other.
                string json = await EncryptHelper.DecryptText(_configuration["SystemEncryptKey"]!, _configuration["SystemEncryptIV"]!, _systemToken!);
                _systemValue = JsonConvert.DeserializeObject<SystemValueDto>(json);
            }
            catch (Exception)
            {
                // A missing or unreadable token leaves nothing read.
            }

            // A null ExpireDate fails the > test, so it is refused as expired; the sender stamps
            // it with DateTime.Now, so both sides use local time. The method comparison is
            // case-sensitive. The path is compared in encoded form, since the sender took it from
            // RequestUri.PathAndQuery. A token for GET /items?page=2 sent on GET /items?page=3 is
            // refused.
            if (verify && (_systemValue == null ||
                !(_systemValue.ExpireDate > DateTime.Now) ||
                _systemValue.Method != request.Method ||
                _systemValue.PathAndQuery != request.GetEncodedPathAndQuery()))
                throw Unauthorized();
        }

        /// <summary>
        /// Drops both tokens and their values, so every accessor returns null again.
        /// </summary>
        public Task Clear()
        {
            _systemToken = null;
            _systemValue = null;
            _token = null;
            _tokenValue = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A new 401 AppException with message code COMMON_UNAUTHORIZED for each refusal.
        /// </summary>
        private static AppException Unauthorized() => new(HttpStatusCode.Unauthorized, "COMMON_UNAUTHORIZED");
    }
}

/*
 * Async contract for session values such as system and user tokens, user id, roles, building id
 * and the request's path and method.
 */
namespace TORSATRA.Microservice.Common.Helpers.SessionHelpers
{
  public interface ISessionService
  {
    Task<string> SystemToken();
    Task<string> UserId();
    Task<string> PathAndQuery();
    Task<string> Method();
    Task<DateTime?> ExpireDate();
    Task<string> Token();
    Task<string> TokenType();
    Task<string> Username();
    Task<List<string>> Roles();
    Task<string> BuildingId();

    /// <summary>
    /// validateLifeTime defaults to true, so callers must pass false to opt out.
    /// </summary>
    Task ReadToken(bool validateLifeTime = true);
    Task ReadSystemToken(bool verify = true);
    Task Clear();
  }
}

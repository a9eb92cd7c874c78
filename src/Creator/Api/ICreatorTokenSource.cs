/*
 * Supplies a creator access token, reports whether it has expired, and refreshes it
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melreren.Creator.Api;

public interface ICreatorTokenSource
{
    string AccessToken { get; }
    bool AccessTokenExpired { get; }
    Task<bool> RefreshAsync(CancellationToken ct);
}

// Stand-in for the sign-in with the ZalroRen account (the account service is not rebuilt here):
// refuses every sign-in, see MkStandIn.
namespace Norsavio.Auth;

public sealed class MkAuthService : IMkAuthProvider
{
    public string Id => "mk";
    public Task<MkAuthResult> SignInAsync(CancellationToken ct) => MkStandIn.SignInAsync(ct);
    public Task<MkAuthResult> RefreshAsync(string refreshToken, CancellationToken ct) => MkStandIn.RefreshAsync(refreshToken, ct);
}

// Stand-in for the SSO sign-in of the ZalroRen account (the service is not rebuilt here):
// refuses every sign-in, see MkStandIn.
namespace Norsavio.Auth;

public sealed class SsoMkAuthProvider : IMkAuthProvider
{
    public SsoMkAuthProvider(bool allowInteractive) { }

    public string Id => "sso";
    public Task<MkAuthResult> SignInAsync(CancellationToken ct) => MkStandIn.SignInAsync(ct);
    public Task<MkAuthResult> RefreshAsync(string refreshToken, CancellationToken ct) => MkStandIn.RefreshAsync(refreshToken, ct);
}

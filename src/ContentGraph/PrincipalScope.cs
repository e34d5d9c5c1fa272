/*
 * Runs a using block as another identity: the constructor saves the accessor's current principal
 * and installs actAs, and Dispose restores the saved principal.
 */
using System.Security.Principal;
using EPiServer.Security;

namespace Optimizely.Cms.Forms.ContentGraph;

internal class PrincipalScope : IDisposable
{
    private readonly IPrincipalAccessor _principalAccessor;
    private readonly IPrincipal _currentPrincipal;

    public PrincipalScope(IPrincipal actAs, IPrincipalAccessor principalAccessor)
    {
        _principalAccessor = principalAccessor;
        _currentPrincipal = _principalAccessor.Principal;
        _principalAccessor.Principal = actAs;
    }

    public void Dispose()
    {
        _principalAccessor.Principal = _currentPrincipal;
        GC.SuppressFinalize(this);
    }
}

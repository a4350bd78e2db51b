// Stand-in for the licence server (AuthClient's /api/v1/... endpoints). It always refuses:
// activation, licence status, QR sessions and device calls all answer 403 with success=false.
// It never issues a licence token. Requests counts what reached it.
using System.Net;

namespace BRINOTRO.Stubs;

public sealed class LicenseServer : LoopbackServer
{
    private int _requests;
    public int Requests => _requests;

    protected override Task Handle(HttpListenerContext ctx)
    {
        Interlocked.Increment(ref _requests);
        return Json(ctx.Response, 403, new { success = false, status = "invalid", code = "LICENSE_REFUSED", message = "licence refused" });
    }
}

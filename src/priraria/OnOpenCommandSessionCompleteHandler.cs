/*
 * Callback for a completed open of a command session, receiving the service, a status code and a
 * request id.
 */
using MbnApi;

namespace priraria
{
    public delegate void OnOpenCommandSessionCompleteHandler(IMbnDeviceService mbnDeviceService, int status, uint requestId);
}

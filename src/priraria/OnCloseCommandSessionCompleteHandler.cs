/*
 * Callback for a completed close of a command session, receiving the service, a status code and a
 * request id.
 */
namespace priraria
{
    public delegate void OnCloseCommandSessionCompleteHandler(MbnApi.IMbnDeviceService mbnDeviceService, int status, uint requestId);
}

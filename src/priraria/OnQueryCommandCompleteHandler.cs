/*
 * Callback for a completed query, delivering the response id and the returned data as an untyped
 * Array.
 */
using System;
using MbnApi;

namespace priraria
{
    public delegate void OnQueryCommandCompleteHandler(IMbnDeviceService mbnDeviceService, uint responseId, Array deviceServiceData, int status, uint requestId);
}

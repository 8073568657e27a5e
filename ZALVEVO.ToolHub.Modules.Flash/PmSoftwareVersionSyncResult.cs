/*
 * Holds the status, body, success flag and URL of a lookup request and a patch request; only the
 * patch status may be null.
 */
using System.Net;

namespace ZALVEVO.ToolHub.Modules.Flash;

internal sealed record PmSoftwareVersionSyncResult(
    HttpStatusCode LookupStatusCode,
    HttpStatusCode? PatchStatusCode,
    string LookupResponseBody,
    string PatchResponseBody,
    bool LookupSucceeded,
    bool PatchSucceeded,
    string LookupUrl,
    string PatchUrl);

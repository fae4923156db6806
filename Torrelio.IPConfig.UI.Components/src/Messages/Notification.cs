/*
 * Notification keys, each a new GUID string created once per process, so they are unique only
 * within one run.
 */
using System;

namespace Torrelio.IPConfig.UI.Components.Messages
{
    public static class Notification
    {
        public static readonly String ScanningStarted = Guid.NewGuid().ToString();
        public static readonly String HicpScanStartFailed = Guid.NewGuid().ToString();
    }
}

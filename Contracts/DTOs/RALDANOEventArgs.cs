/*
 * Event payloads shared by both programs: scan progress (also a pipe frame) and pipe connection
 * changes.
 */
using System;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs
{
    public class RALDANOScanProgressEventArgs : EventArgs
    {
        public string RequestId { get; set; } = string.Empty;
        public RALDANOScanStatus Status { get; set; }
        public string? Message { get; set; }
        /// <summary>Percent done, 0 to 100.</summary>
        public int Progress { get; set; }
    }

    public class RALDANOConnectionStatusEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
        public string? Message { get; set; }
    }
}

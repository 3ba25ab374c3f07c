/*
 * A command the service sends to the desktop program over the named pipe.
 */
using System;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs
{
    public class RALDANOScanCommand
    {
        /// <summary>
        /// Pairs the reply and its progress frames with this command; a new id for every command.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
        public RALDANOCommandType CommandType { get; set; }
        public string? SourceName { get; set; }
        public RALDANOScanParameters? Parameters { get; set; }
        public string? ActivationKey { get; set; }
        public int TimeoutMs { get; set; }
    }
}

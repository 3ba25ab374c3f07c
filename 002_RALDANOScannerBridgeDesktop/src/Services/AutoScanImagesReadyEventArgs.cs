/*
 * Holds the event data for an automatic document scan reporting that pages are ready, pairing the
 * count of ready images with the scan cycle they come from.
 */
using System;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using Microsoft.Extensions.Logging;
using ZXing;

namespace RALDANO.ScannerBridge.Desktop.Services;

/// <summary>
/// Carries the number of images ready and the driver's scan cycle number.
/// </summary>
public class AutoScanImagesReadyEventArgs : EventArgs
{
    public int ImageCount { get; set; }
    public int ScanNumber { get; set; }
}

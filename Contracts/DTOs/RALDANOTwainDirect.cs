/*
 * TWAIN Direct requests and replies as the service's web callers send and receive them. Two
 * casings of one member (method/Method, commandId/CommandId, results/Results) are one JSON field
 * and a [JsonIgnore] alias.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALDANO.ScannerBridge.Contracts.DTOs
{
    /// <summary>
    /// Request and reply shapes for TWAIN Direct. A request carries a method and command id, and
    /// may carry a session id, a file number and an endpoint base URI. It may also carry a nested
    /// kind, twainDirect, sendTask, task chain with its own scan settings, and a flat Params block.
    /// A reply's results holds either a typed result object or any other object; the Results alias
    /// reads it back only when it is the typed one. The classes hold data only and check nothing.
    /// </summary>
    public class RALDANOTwainDirectRequest
    {
        public string? commandId { get; set; }
        public string? method { get; set; }
        public string? sessionId { get; set; }
        /// <summary>
        /// Nullable, so a missing number stays apart from file 0.
        /// </summary>
        public int? fileNumber { get; set; }
        public KindObject? kind { get; set; }
        public RequestFile? request_file { get; set; }
        public RALDANOTwainDirectParams? Params { get; set; }

        /// <summary>
        /// JsonIgnore keeps this alias off the wire, so JSON has only "commandId". Writing either
        /// name changes the same field.
        /// </summary>
        [JsonIgnore]
        public string? CommandId { get => commandId; set => commandId = value; }

        [JsonIgnore]
        public string? Method { get => method; set => method = value; }
    }

    /// <summary>Scan settings and scanner names a request may carry.</summary>
    public class RALDANOTwainDirectParams
    {
        public string? Scanner { get; set; }
        public string? SourceName { get; set; }
        public RALDANOTwainDirectTask? Task { get; set; }
        /// <summary>
        /// Every setting here is nullable, so a member the caller left out reads as null rather
        /// than as a default value.
        /// </summary>
        public int? Resolution { get; set; }
        public string? ColorMode { get; set; }
        public string? DuplexMode { get; set; }
        public string? OutputFormat { get; set; }
        public string? PageSize { get; set; }
        public string? TransferMode { get; set; }
        public bool? AutoRotate { get; set; }
        public bool? AutoDeskew { get; set; }
        public bool? AutoCrop { get; set; }
        public bool? BarcodeReadingEnabled { get; set; }
        public string? BarcodeFilterLevel { get; set; }
        public List<string>? BarcodeFormats { get; set; }
        public bool? BarcodeStopAfterFirst { get; set; }
        public int? RequestTimeoutSeconds { get; set; }
        public bool? OCREnabled { get; set; }
        public int? JpegQuality { get; set; }
    }

    public class KindObject
    {
        public TwainDirect? twainDirect { get; set; }
    }

    public class TwainDirect
    {
        public string? scannerName { get; set; }
        public SendTask? sendTask { get; set; }
    }

    public class SendTask
    {
        public TaskRoot? task { get; set; }
    }

    public class TaskRoot
    {
        public string? state { get; set; }
        public string? status { get; set; }
        public string? actionStatus { get; set; }
        /// <summary>
        /// Not nullable, so an absent block number reads as 0.
        /// </summary>
        public int imageBlockNum { get; set; }
        /// <summary>
        /// Uses the full scan settings type, so members absent from the JSON keep its defaults, for
        /// example 300 dpi.
        /// </summary>
        public RALDANOScanParameters? sourceConfig { get; set; }
    }

    public class RequestFile
    {
        public string? endpointBaseUri { get; set; }
    }

    /// <summary>A TWAIN Direct task: actions, their streams, sources and pixel formats.</summary>
    public class RALDANOTwainDirectTask
    {
        public List<RALDANOTwainDirectAction>? Actions { get; set; }
    }

    public class RALDANOTwainDirectAction
    {
        public List<RALDANOTwainDirectStream>? Streams { get; set; }
    }

    public class RALDANOTwainDirectStream
    {
        public List<RALDANOTwainDirectSource>? Sources { get; set; }
    }

    public class RALDANOTwainDirectSource
    {
        public string? Source { get; set; }
        public List<RALDANOTwainDirectPixelFormat>? PixelFormats { get; set; }
    }

    public class RALDANOTwainDirectPixelFormat
    {
        public string? PixelFormat { get; set; }
        public int Resolution { get; set; }
    }

    public class RALDANOTwainDirectResponse
    {
        public string? CommandId { get; set; }
        public string? method { get; set; }
        /// <summary>A <see cref="RALDANOTwainDirectResults"/> or another result object.</summary>
        public object? results { get; set; }
        public Dictionary<string, object>? Data { get; set; }

        [JsonIgnore]
        public string? Method { get => method; set => method = value; }

        /// <summary>
        /// The as-cast yields null whenever results holds some other object, even though results
        /// itself is not null. Setting it stores the typed object in results.
        /// </summary>
        [JsonIgnore]
        public RALDANOTwainDirectResults? Results { get => results as RALDANOTwainDirectResults; set => results = value; }
    }

    public class RALDANOTwainDirectResults
    {
        public bool Success { get; set; }
        public string? Code { get; set; }
        public RALDANOTwainDirectSession? Session { get; set; }
        public List<RALDANOTwainDirectScannerInfo>? Scanners { get; set; }
        public List<RALDANOTwainDirectImageBlock>? ImageBlocks { get; set; }
        public RALDANOTwainDirectMetadata? Metadata { get; set; }
    }

    public class RALDANOTwainDirectSession
    {
        public string? SessionId { get; set; }
        public string? State { get; set; }
        /// <summary>
        /// The flag is sent as given and is not derived from the session's state here.
        /// </summary>
        public bool ImageBlocksDrained { get; set; }
        public RALDANOTwainDirectSessionStatus? Status { get; set; }
    }

    public class RALDANOTwainDirectSessionStatus
    {
        public bool Success { get; set; }
        public string? Detected { get; set; }
    }

    public class RALDANOTwainDirectScannerInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
    }

    public class RALDANOTwainDirectImageBlock
    {
        public int SheetNumber { get; set; }
        public int ImageNumber { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Each block carries a whole scanned page, Base64 data included.
        /// </summary>
        public RALDANOScannedImage? Data { get; set; }
    }

    public class RALDANOTwainDirectMetadata
    {
        public int SheetCount { get; set; }
        /// <summary>
        /// Kept apart from SheetCount, which may differ from it.
        /// </summary>
        public int ImageCount { get; set; }
        public int Resolution { get; set; }
    }
}

/*
 * Result objects of the TWAIN Direct commands that HandleTwainDirectRequestAsync answers; each
 * becomes the results field of a RALDANOTwainDirectResponse.
 */
namespace RALDANO.ScannerBridge.Service.Services;

/// <summary>A status code with its outcome, and the error text and code on failure.</summary>
public class StatusCodeResult(int statusCode, bool success, bool retryable, string? message, int? errorCode = null, string? commandId = null)
{
    public int statusCode { get; } = statusCode;
    public bool success { get; } = success;
    public bool retryable { get; } = retryable;
    public string? message { get; } = message;
    public int? errorCode { get; } = errorCode;
    public string? commandId { get; } = commandId;
}

/// <summary>A status code with the device state it leaves the scanner in.</summary>
public class DeviceStateResult(int statusCode, bool success, bool retryable, string device_state, string? message, string? commandId)
    : StatusCodeResult(statusCode, success, retryable, message, null, commandId)
{
    public string device_state { get; } = device_state;
}

public class CreateSessionResult
{
    public bool success { get; set; }
    public string? clientUri { get; set; }
    public string? sessionId { get; set; }
    public int maxReadTimeout { get; set; }
    public int timeout { get; set; }
}

public class SendTaskResult
{
    public bool success { get; set; } = true;
}

public class ImageBlockResult
{
    public bool success { get; set; }
    public string? format { get; set; }
}

public class ReleaseImageBlocksResult
{
    public bool success { get; set; } = true;
}

public class ReadMetadataResult
{
    public bool success { get; set; } = true;
}

public class SendDoubleFeedDetectResetResult
{
    public bool success { get; set; }
}

/*
 * Body identifying which scan to cancel.
 */
namespace RALDANO.ScannerBridge.Service.Controllers;

/// <summary>Cancel request body: identifies the scan to cancel.</summary>
public class RALDANOCancelRequest
{
    /// <summary>
    /// No default, so null if the body omits it.
    /// </summary>
    public string RequestId { get; set; }
}

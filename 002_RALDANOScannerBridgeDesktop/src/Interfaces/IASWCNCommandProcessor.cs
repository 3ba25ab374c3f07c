using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Desktop.Interfaces;

/// <summary>
/// 扫描命令处理器
/// </summary>
public interface IASWCNCommandProcessor
{
    /// <summary>
    /// 处理扫描命令
    /// </summary>
    Task<RALDANOScanResponse> ProcessCommandAsync(RALDANOScanCommand command, CancellationToken cancellationToken = default);

    /// <summary>
    /// 处理进度事件
    /// </summary>
    event EventHandler<RALDANOScanProgressEventArgs> ProcessingProgress;
}

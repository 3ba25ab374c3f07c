namespace RALDANO.ScannerBridge.Desktop.Interfaces;

/// <summary>
/// 命名管道服务器
/// </summary>
public interface IASWCNNamedPipeServer
{
    /// <summary>
    /// 启动服务器
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// 停止服务器
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 是否正在运行
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// 活动连接数
    /// </summary>
    int ActiveConnections { get; }

    /// <summary>
    /// 收到命令事件
    /// </summary>
    event EventHandler<RALDANOCommandReceivedEventArgs> CommandReceived;

    /// <summary>
    /// 连接状态变化事件
    /// </summary>
    event EventHandler<RALDANOPipeConnectionChangedEventArgs> ConnectionStatusChanged;
}

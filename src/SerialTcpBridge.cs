/*
 * Bridges one serial port and one TCP connection, copying bytes both ways and reporting status and
 * traffic as strings through two events. StartBridge checks that the port exists, opens it, then
 * either listens for one incoming client or connects out, and sets IsActive. It then launches two
 * polling loops, plus an optional monitor, that share one cancellation token. The loops re-read
 * the serialPort and tcpStream fields on every pass, so the reconnect methods can swap those
 * fields and the loops pick up the new objects. StopBridge clears IsActive, cancels the token and
 * closes everything; a failed start also runs it.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VirtualSerialTcpBridge
{
    public class SerialTcpBridge
    {
        /// <summary>
        /// Supplies the port, baud rate, endpoint, mode and reconnect settings; ReconnectInterval
        /// is read afresh each time a wait is computed.
        /// </summary>
        private readonly BridgeConfig config;
        private SerialPort serialPort;
        private TcpClient tcpClient;
        private TcpListener tcpListener;
        /// <summary>
        /// Shared by both forwarding loops; null means no peer yet, and both loops then idle. In
        /// server mode it is set by the accept task, after StartBridge has already returned.
        /// </summary>
        private NetworkStream tcpStream;
        /// <summary>
        /// A new source is made on every StartBridge; its token goes to all background loops and
        /// StopBridge cancels it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        
        /// <summary>
        /// Every loop also tests this flag, so clearing it ends the loops at their next pass even
        /// apart from cancellation.
        /// </summary>
        public bool IsActive { get; private set; }
        
        /// <summary>
        /// Raised from background tasks as well as the caller's thread, so handlers that touch UI
        /// controls must marshal to the UI thread.
        /// </summary>
        public event Action<string> OnStatusChanged;
        public event Action<string> OnDataReceived;
        
        public SerialTcpBridge(BridgeConfig config)
        {
            this.config = config;
        }
        
        public async Task<bool> StartBridge()
        {
            try
            {
                cancellationTokenSource = new CancellationTokenSource();
                
                var availablePorts = SerialPort.GetPortNames();
                // The name match is exact and case-sensitive, so "com3" does not match "COM3".
                if (!availablePorts.Contains(config.ComPortName))
                {
                    OnStatusChanged?.Invoke($"错误：串口 {config.ComPortName} 不存在！请先创建虚拟串口对。");
                    return false;
                }
                
                // Serial comes first; if the TCP step then throws, the catch below calls
                // StopBridge, which closes the already-open port.
                await InitializeSerialPort();
                await InitializeTcpConnection();
                
                // Must be set before the loops start, because each loop exits at once while
                // IsActive is false.
                IsActive = true;
                OnStatusChanged?.Invoke($"TCP桥接启动成功: {config.ComPortName} <-> {config.TcpHost}:{config.TcpPort} ({(config.IsServer ? "服务器" : "客户端")}模式)");
                
                _ = Task.Run(() => ForwardSerialToTcp(cancellationTokenSource.Token));
                _ = Task.Run(() => ForwardTcpToSerial(cancellationTokenSource.Token));
                
                // Without AutoReconnect there is no monitor, and each forwarding loop stops at its
                // first error.
                if (config.AutoReconnect)
                    _ = Task.Run(() => MonitorConnection(cancellationTokenSource.Token));
                
                return true;
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"启动失败: {ex.Message}");
                // Releases whatever was opened; it also raises its own stopped message after the
                // failure message.
                StopBridge();
                return false;
            }
        }
        
        private async Task InitializeSerialPort()
        {
            // Opens as 8N1 with DTR and RTS asserted. ReadTimeout makes a Read that gets no data
            // throw TimeoutException after 1 s, which ForwardSerialToTcp ignores. Each call
            // replaces the field, so ReconnectSerial gets a fresh object.
            serialPort = new SerialPort(
                config.ComPortName,
                config.BaudRate,
                Parity.None,
                8,
                StopBits.One)
            {
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                DtrEnable = true,
                RtsEnable = true
            };
            
            try
            {
                serialPort.Open();
                OnStatusChanged?.Invoke($"串口 {config.ComPortName} 打开成功");
            }
            catch (UnauthorizedAccessException)
            {
                OnStatusChanged?.Invoke($"错误：串口 {config.ComPortName} 权限不足或被占用");
                if (!AdminHelper.IsRunAsAdmin())
                {
                    OnStatusChanged?.Invoke("解决方案：请以管理员身份运行程序，或关闭占用串口的程序");
                }
                // Rethrown so StartBridge fails, or so ReconnectSerial reports the failure.
                throw;
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"串口打开失败：{ex.Message}");
                throw;
            }
        }
        
        private async Task InitializeTcpConnection()
        {
            if (config.IsServer)
            {
                // 服务器模式：启动TCP监听
                tcpListener = new TcpListener(System.Net.IPAddress.Parse(config.TcpHost), config.TcpPort);
                tcpListener.Start();
                OnStatusChanged?.Invoke($"TCP服务器启动成功: {config.TcpHost}:{config.TcpPort}，等待客户端连接...");
                
                // Accepts exactly one client in the background, so StartBridge returns while still
                // waiting. tcpClient stays null in server mode, and only the stream is kept.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Stopping the listener makes this await throw; that lands in the catch
                        // below as a status message.
                        var client = await tcpListener.AcceptTcpClientAsync();
                        tcpStream = client.GetStream();
                        OnStatusChanged?.Invoke("TCP客户端连接成功");
                    }
                    catch (Exception ex)
                    {
                        OnStatusChanged?.Invoke($"TCP服务器错误: {ex.Message}");
                    }
                });
            }
            else
            {
                // 客户端模式：连接到TCP服务器
                await ConnectTcpClient();
            }
        }
        
        private async Task ConnectTcpClient()
        {
            // Replaces tcpClient with a new instance, so the previous one must be closed by the
            // caller, as ReconnectTcp does.
            tcpClient = new TcpClient();
            
            try
            {
                await tcpClient.ConnectAsync(config.TcpHost, config.TcpPort);
                tcpStream = tcpClient.GetStream();
                OnStatusChanged?.Invoke($"TCP连接成功: {config.TcpHost}:{config.TcpPort}");
            }
            catch (SocketException ex)
            {
                OnStatusChanged?.Invoke($"TCP连接失败: {ex.Message}。请检查目标主机是否可达，端口是否开放。");
                throw;
            }
        }
        
        /// <summary>
        /// Polls every 10 ms and forwards up to 1024 bytes per pass. For example, 2500 waiting
        /// bytes go out as writes of 1024, 1024 and 452 on three passes. Each chunk is copied into
        /// an exact-length array for the log formatter.
        /// </summary>
        private async Task ForwardSerialToTcp(CancellationToken token)
        {
            byte[] buffer = new byte[1024];
            
            while (!token.IsCancellationRequested && IsActive)
            {
                try
                {
                    // While the server still waits for a client, or a reconnect has nulled or
                    // closed a side, the loop only sleeps.
                    if (serialPort?.IsOpen == true && tcpStream != null)
                    {
                        if (serialPort.BytesToRead > 0)
                        {
                            int bytesRead = serialPort.Read(buffer, 0, buffer.Length);
                            if (bytesRead > 0)
                            {
                                var data = new byte[bytesRead];
                                Array.Copy(buffer, data, bytesRead);
                                
                                await tcpStream.WriteAsync(data, 0, bytesRead, token);
                                
                                string log = DataFormatter.FormatDataLog("串口->TCP", data, DataFormatter.ShowHexDump);
                                OnDataReceived?.Invoke(log);
                            }
                        }
                    }
                    
                    await Task.Delay(10, token);
                }
                catch (TimeoutException) { }
                catch (Exception ex)
                {
                    // Errors after cancellation come from StopBridge closing the streams and are
                    // ignored; any other error ends this direction, unless AutoReconnect lets the
                    // monitor restore the port or connection: then the loop waits one reconnect
                    // interval, so a lasting error is reported once per interval, and carries on.
                    if (!token.IsCancellationRequested)
                    {
                        OnStatusChanged?.Invoke($"串口转发错误: {ex.Message}");
                        if (!config.AutoReconnect)
                            break;
                        await Task.Delay(config.ReconnectInterval * 1000);
                    }
                }
            }
        }
        
        /// <summary>
        /// Mirrors ForwardSerialToTcp, but calls ReadAsync only when DataAvailable is true, so it
        /// never blocks waiting on the socket. It sleeps 100 ms instead of 10 while a side is
        /// missing.
        /// </summary>
        private async Task ForwardTcpToSerial(CancellationToken token)
        {
            byte[] buffer = new byte[1024];
            
            while (!token.IsCancellationRequested && IsActive)
            {
                try
                {
                    if (tcpStream != null && serialPort?.IsOpen == true)
                    {
                        if (tcpStream.DataAvailable)
                        {
                            int bytesRead = await tcpStream.ReadAsync(buffer, 0, buffer.Length, token);
                            if (bytesRead > 0)
                            {
                                var data = new byte[bytesRead];
                                Array.Copy(buffer, data, bytesRead);
                                
                                // Can block up to WriteTimeout (1000 ms). A timeout here is not
                                // ignored as in the other direction; it takes the general catch
                                // below.
                                serialPort.Write(data, 0, bytesRead);
                                
                                string log = DataFormatter.FormatDataLog("TCP->串口", data, DataFormatter.ShowHexDump);
                                OnDataReceived?.Invoke(log);
                            }
                        }
                        else
                        {
                            await Task.Delay(10, token);
                        }
                    }
                    else
                    {
                        await Task.Delay(100, token);
                    }
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        OnStatusChanged?.Invoke($"TCP转发错误: {ex.Message}");
                        if (!config.AutoReconnect)
                            break;
                        await Task.Delay(config.ReconnectInterval * 1000);
                    }
                }
            }
        }
        
        /// <summary>
        /// Checks once per ReconnectInterval; with 5 that is every 5 s, and a failed reconnect is
        /// retried on the next check. TCP is rechecked only in client mode, so a server-mode bridge
        /// never re-accepts.
        /// </summary>
        private async Task MonitorConnection(CancellationToken token)
        {
            while (!token.IsCancellationRequested && IsActive)
            {
                try
                {
                    await Task.Delay(config.ReconnectInterval * 1000, token);
                    
                    // "!= true" treats a null port the same as a closed one.
                    if (serialPort?.IsOpen != true)
                    {
                        OnStatusChanged?.Invoke("检测到串口断开，尝试重连...");
                        await ReconnectSerial();
                    }
                    
                    // TcpClient.Connected reflects the last socket operation, so a peer that
                    // vanished silently can still read as connected here.
                    if (!config.IsServer && (tcpClient?.Connected != true || tcpStream == null))
                    {
                        OnStatusChanged?.Invoke("检测到TCP断开，尝试重连...");
                        await ReconnectTcp();
                    }
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        OnStatusChanged?.Invoke($"连接监控错误: {ex.Message}");
                    }
                }
            }
        }
        
        /// <summary>
        /// Closes the port, waits 1 s and reopens it; the loops see IsOpen false and idle
        /// meanwhile. Errors are reported and swallowed, so the monitor simply retries later.
        /// </summary>
        private async Task ReconnectSerial()
        {
            try
            {
                serialPort?.Close();
                await Task.Delay(1000);
                await InitializeSerialPort();
                OnStatusChanged?.Invoke("串口重连成功");
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"串口重连失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Failures are swallowed for the next monitor cycle. A SocketException yields two
        /// messages, one from ConnectTcpClient and one here.
        /// </summary>
        private async Task ReconnectTcp()
        {
            try
            {
                // Both client and stream are closed before a fresh ConnectTcpClient replaces them;
                // the forwarding loops idle while the field is null and then pick up the new stream.
                tcpClient?.Close();
                tcpStream?.Close();
                tcpStream = null;
                await Task.Delay(2000);
                await ConnectTcpClient();
                OnStatusChanged?.Invoke("TCP重连成功");
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"TCP重连失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Clearing IsActive and cancelling come before the closes, so errors the closes cause
        /// inside the loops are seen with the token cancelled and are not reported.
        /// </summary>
        public void StopBridge()
        {
            IsActive = false;
            cancellationTokenSource?.Cancel();
            
            try
            {
                // Each close can throw; an exception skips the remaining closes and only the error
                // is reported. The serial port, whose Close throws once the device is gone, is
                // closed last so the sockets are released all the same.
                tcpStream?.Close();
                tcpClient?.Close();
                tcpListener?.Stop();
                serialPort?.Close();
                
                OnStatusChanged?.Invoke($"TCP桥接已停止: {config.ComPortName}");
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"停止时出错: {ex.Message}");
            }
        }
    }
}

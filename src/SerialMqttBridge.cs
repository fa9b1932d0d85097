/*
 * Relays bytes both ways between one serial port and an MQTT broker, using topics built from the
 * configured IMEI. StartBridge checks that the port exists, opens it and connects the client, then
 * starts a loop that polls the port and publishes each chunk it reads. A message handler writes
 * payloads that arrive on the subscribed topic to the port. With AutoReconnect set, a second loop
 * reopens the port or reconnects the client each ReconnectInterval seconds when it finds either
 * one down. The loops and StopBridge share IsActive, the port and client fields and one
 * CancellationTokenSource.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Client;
using System.Linq;

namespace VirtualSerialTcpBridge
{
    public class SerialMqttBridge
    {
        /// <summary>
        /// Read again on every reconnect, but the topics and client id are fixed once in the
        /// constructor.
        /// </summary>
        private readonly BridgeConfig config;
        private SerialPort serialPort;
        private IMqttClient mqttClient;
        /// <summary>
        /// Created in StartBridge; its token ends both loops and is passed to connect and publish
        /// calls.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        
        // MQTT主题
        private string publishTopic;
        private string subscribeTopic;
        private string clientId;
        
        public bool IsActive { get; private set; }
        
        public event Action<string> OnStatusChanged;
        /// <summary>
        /// Raised with one formatted log line per relayed chunk, from thread-pool or client threads
        /// rather than the UI thread.
        /// </summary>
        public event Action<string> OnDataReceived;
        
        public SerialMqttBridge(BridgeConfig config)
        {
            this.config = config;
            
            // 使用IMEI构建MQTT主题
            this.clientId = $"p2p/m/{config.Imei}";
            // For Imei 123 this gives client id p2p/m/123: serial data is published to
            // /sys/p2p/123/sub, and /sys/p2p/123/pub is the topic listened on.
            this.publishTopic = $"/sys/p2p/{config.Imei}/sub";
            this.subscribeTopic = $"/sys/p2p/{config.Imei}/pub";
        }
        
        public async Task<bool> StartBridge()
        {
            try
            {
                cancellationTokenSource = new CancellationTokenSource();
                
                // 检查串口是否存在
                var availablePorts = SerialPort.GetPortNames();
                // A missing port returns false without an exception and without calling
                // StopBridge, so IsActive stays false.
                if (!availablePorts.Contains(config.ComPortName))
                {
                    OnStatusChanged?.Invoke($"错误：串口 {config.ComPortName} 不存在！");
                    return false;
                }
                
                // The port is opened before the client connects; if the connect fails, the catch
                // calls StopBridge, which closes the port again.
                await InitializeSerialPort();
                await InitializeMqttClient();
                
                IsActive = true;
                OnStatusChanged?.Invoke($"MQTT桥接启动成功: {config.ComPortName} <-> MQTT({config.MqttBroker}:{config.MqttPort})");
                OnStatusChanged?.Invoke($"IMEI: {config.Imei}");
                
                // 开始转发任务
                _ = Task.Run(() => ForwardSerialToMqtt(cancellationTokenSource.Token));
                
                // 开始监控连接
                if (config.AutoReconnect)
                {
                    // The tasks are discarded, so StartBridge returns true while the loops keep
                    // running in the background.
                    _ = Task.Run(() => MonitorConnection(cancellationTokenSource.Token));
                }
                
                return true;
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"启动失败: {ex.Message}");
                StopBridge();
                return false;
            }
        }
        
        private async Task InitializeSerialPort()
        {
            // Uses 8 data bits, no parity and one stop bit. Each call replaces the serialPort
            // field with a new object; the forward loop reads that field on every pass, so it
            // picks up a port reopened by ReconnectSerial.
            serialPort = new SerialPort(config.ComPortName, config.BaudRate, Parity.None, 8, StopBits.One)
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
                // Reported and rethrown, so StartBridge fails, while ReconnectSerial adds its own
                // failure message.
                OnStatusChanged?.Invoke($"错误：串口 {config.ComPortName} 权限不足或被占用");
                throw;
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"串口打开失败：{ex.Message}");
                throw;
            }
        }
        
        private async Task InitializeMqttClient()
        {
            try
            {
                var mqttFactory = new MqttFactory();
                mqttClient = mqttFactory.CreateMqttClient();
                
                // CleanSession(true) makes the broker drop earlier subscriptions on each connect,
                // so subscribing happens in ConnectedAsync. ReconnectMqtt builds the same options,
                // so any change here must be made there too.
                var optionsBuilder = new MqttClientOptionsBuilder()
                    .WithTcpServer(config.MqttBroker, config.MqttPort)
                    .WithClientId(clientId)
                    .WithCleanSession(true)
                    .WithKeepAlivePeriod(TimeSpan.FromSeconds(60))
                    .WithTimeout(TimeSpan.FromSeconds(10));
                
                // 如果有用户名和密码，则添加认证
                if (!string.IsNullOrEmpty(config.MqttUsername))
                {
                    // Credentials are sent only when a username is given; a password alone is
                    // ignored.
                    optionsBuilder = optionsBuilder.WithCredentials(config.MqttUsername, config.MqttPassword);
                }
                
                var options = optionsBuilder.Build();
                
                // 消息接收事件
                mqttClient.ApplicationMessageReceivedAsync += async (e) =>
                {
                    try
                    {
                        // Only an exact topic match counts. Empty payloads and messages that
                        // arrive while the port is closed are dropped without a status message.
                        if (e.ApplicationMessage.Topic == subscribeTopic)
                        {
                            var payload = e.ApplicationMessage.Payload;
                            if (payload != null && payload.Length > 0)
                            {
                                if (serialPort?.IsOpen == true)
                                {
                                    // A write timeout after 1000 ms or a port error lands in the
                                    // catch below and is reported; the message is not retried.
                                    serialPort.Write(payload, 0, payload.Length);
                                    
                                    var logMessage = DataFormatter.FormatDataLog("MQTT->串口", payload, DataFormatter.ShowHexDump);
                                    OnDataReceived?.Invoke(logMessage);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        OnStatusChanged?.Invoke($"MQTT消息处理错误: {ex.Message}");
                    }
                };
                
                // 连接事件
                mqttClient.ConnectedAsync += async (e) =>
                {
                    OnStatusChanged?.Invoke("MQTT连接成功");
                    
                    try
                    {
                        var subscribeOptions = new MqttTopicFilterBuilder()
                            .WithTopic(subscribeTopic)
                            .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                            .Build();
                            
                        // Runs on every connect, including those made by ReconnectMqtt on this
                        // same client, so the subscription is restored after each reconnect.
                        await mqttClient.SubscribeAsync(subscribeOptions);
                    }
                    catch (Exception ex)
                    {
                        OnStatusChanged?.Invoke($"订阅主题失败: {ex.Message}");
                    }
                };
                
                // 断开连接事件
                mqttClient.DisconnectedAsync += async (e) =>
                {
                    // Uses the exception text when there is one and otherwise the reason code. The
                    // handler never reconnects; MonitorConnection does that.
                    var reason = e.Exception?.Message ?? e.Reason.ToString();
                    OnStatusChanged?.Invoke($"MQTT连接断开: {reason}");
                };
                
                await mqttClient.ConnectAsync(options, cancellationTokenSource.Token);
                
                // 等待连接稳定
                var retryCount = 0;
                // Polls IsConnected up to 10 times at 500 ms, about 5 s in all, then throws if the
                // client is still not connected.
                while (!mqttClient.IsConnected && retryCount < 10)
                {
                    await Task.Delay(500);
                    retryCount++;
                }
                
                if (!mqttClient.IsConnected)
                {
                    throw new Exception("MQTT连接超时");
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"MQTT初始化失败: {ex.Message}");
                throw;
            }
        }
        
        private async Task ForwardSerialToMqtt(CancellationToken token)
        {
            byte[] buffer = new byte[1024];

            while (!token.IsCancellationRequested && IsActive)
            {
                try
                {
                    // Read runs only when bytes are already waiting, so it returns them at once
                    // instead of blocking for the 1000 ms ReadTimeout. A burst larger than 1024
                    // bytes is published as several messages.
                    if (serialPort?.IsOpen == true && serialPort.BytesToRead > 0)
                    {
                        int bytesRead = serialPort.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {
                            // A copy sized to bytesRead, because the buffer is reused on the next
                            // pass.
                            var data = new byte[bytesRead];
                            Array.Copy(buffer, data, bytesRead);
                            
                            // 发布到MQTT
                            await PublishToMqtt(data);
                            
                            var logMessage = DataFormatter.FormatDataLog("串口->MQTT", data, DataFormatter.ShowHexDump);
                            OnDataReceived?.Invoke(logMessage);
                        }
                    }
                    
                    // Sets the 10 ms polling rate. On cancellation it throws
                    // TaskCanceledException; the catch below stays silent because the token is
                    // cancelled, and the loop condition then ends the loop.
                    await Task.Delay(10, token);
                }
                catch (TimeoutException)
                {
                    // 超时异常是正常的
                }
                catch (Exception ex)
                {
                    // Any error other than a timeout ends the loop, unless AutoReconnect lets the
                    // monitor reopen the port: then the loop waits one reconnect interval and
                    // carries on with the reopened port.
                    if (!token.IsCancellationRequested)
                    {
                        OnStatusChanged?.Invoke($"串口转发错误: {ex.Message}");
                        if (!config.AutoReconnect)
                            break;
                        // With ReconnectInterval 5 this waits 5000 ms. It takes no token, so a
                        // stop during the wait ends the loop only after the wait is over.
                        await Task.Delay(config.ReconnectInterval * 1000);
                    }
                }
            }
        }
        
        private async Task PublishToMqtt(byte[] data)
        {
            try
            {
                // While the client is down the chunk is dropped after a status message and not
                // queued. This method never throws, so the forward loop carries on either way.
                if (mqttClient?.IsConnected == true)
                {
                    var message = new MqttApplicationMessageBuilder()
                        .WithTopic(publishTopic)
                        .WithPayload(data)
                        .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                        .WithRetainFlag(false)
                        .Build();
                    
                    await mqttClient.PublishAsync(message, cancellationTokenSource.Token);
                }
                else
                {
                    OnStatusChanged?.Invoke("MQTT未连接，无法发布数据");
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"MQTT发布失败: {ex.Message}");
            }
        }
        
        private async Task MonitorConnection(CancellationToken token)
        {
            while (!token.IsCancellationRequested && IsActive)
            {
                try
                {
                    // Checks come after each full interval, every 5000 ms for the default 5.
                    // Cancelling ends the wait at once, and the catch drops that exception
                    // silently.
                    await Task.Delay(config.ReconnectInterval * 1000, token);
                    
                    // 检查串口连接
                    if (serialPort?.IsOpen != true)
                    {
                        OnStatusChanged?.Invoke("检测到串口断开，尝试重连...");
                        // Each reconnect reports its own failure instead of throwing, so a failed
                        // attempt is tried again on the next pass. The port is checked before the
                        // client.
                        await ReconnectSerial();
                    }
                    
                    // 检查MQTT连接
                    if (mqttClient?.IsConnected != true)
                    {
                        OnStatusChanged?.Invoke("检测到MQTT断开，尝试重连...");
                        await ReconnectMqtt();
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
        
        private async Task ReconnectSerial()
        {
            try
            {
                // Closes the old object so the device can be opened again, then waits 1 s before
                // reopening it.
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
        
        private async Task ReconnectMqtt()
        {
            try
            {
                if (mqttClient != null)
                {
                    if (mqttClient.IsConnected)
                    {
                        // The same client object is reused, so the handlers attached in
                        // InitializeMqttClient stay in place.
                        await mqttClient.DisconnectAsync();
                    }
                    
                    await Task.Delay(2000);
                    
                    var optionsBuilder = new MqttClientOptionsBuilder()
                        .WithTcpServer(config.MqttBroker, config.MqttPort)
                        .WithClientId(clientId)
                        .WithCleanSession(true)
                        .WithKeepAlivePeriod(TimeSpan.FromSeconds(60))
                        .WithTimeout(TimeSpan.FromSeconds(10));
                    
                    if (!string.IsNullOrEmpty(config.MqttUsername))
                    {
                        optionsBuilder = optionsBuilder.WithCredentials(config.MqttUsername, config.MqttPassword);
                    }
                    
                    var options = optionsBuilder.Build();
                        
                    // Uses the shared token, so a stop cancels a reconnect in progress and the
                    // catch below reports it.
                    await mqttClient.ConnectAsync(options, cancellationTokenSource.Token);
                    
                    // 等待连接成功
                    var retryCount = 0;
                    while (!mqttClient.IsConnected && retryCount < 10)
                    {
                        await Task.Delay(500);
                        retryCount++;
                    }
                    
                    // Unlike InitializeMqttClient, a timeout here is only reported, not thrown.
                    if (mqttClient.IsConnected)
                    {
                        OnStatusChanged?.Invoke("MQTT重连成功");
                    }
                    else
                    {
                        OnStatusChanged?.Invoke("MQTT重连失败：连接超时");
                    }
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"MQTT重连失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Clears IsActive first so both loops stop on their next check, then releases the client and
        /// port. It is also called from a failed StartBridge.
        /// </summary>
        public void StopBridge()
        {
            IsActive = false;
            cancellationTokenSource?.Cancel();
            
            try
            {
                // Blocks for at most 3000 ms on the disconnect. On timeout only a message is
                // raised, and disposal goes ahead.
                if (mqttClient?.IsConnected == true)
                {
                    var disconnectTask = mqttClient.DisconnectAsync();
                    if (!disconnectTask.Wait(3000))
                    {
                        OnStatusChanged?.Invoke("MQTT断开连接超时");
                    }
                }
                
                mqttClient?.Dispose();
                
                // Closed last, because Close can throw once the device is gone, and the client
                // above must be released all the same.
                serialPort?.Close();
                serialPort?.Dispose();
                
                OnStatusChanged?.Invoke($"MQTT桥接已停止: {config.ComPortName}");
            }
            catch (Exception ex)
            {
                OnStatusChanged?.Invoke($"停止时出错: {ex.Message}");
            }
            finally
            {
                // Runs in finally so the token source is released even when closing throws.
                cancellationTokenSource?.Dispose();
            }
        }
    }
}

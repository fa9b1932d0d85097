// Stand-in for the MQTTnet 4 client library (not served for net48 here): an MQTT 3.1.1 client over
// TCP that talks to a real broker, with only the members that src/ calls. Every await leaves the
// caller's synchronization context, and DisconnectAsync finishes on the caller's thread, so a UI
// thread may block on either.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MQTTnet.Client
{
    public interface IMqttClient : IDisposable
    {
        bool IsConnected { get; }
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default);
        Task SubscribeAsync(MqttTopicFilter topicFilter, CancellationToken cancellationToken = default);
        Task PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken = default);
        Task DisconnectAsync();
    }

    public class MqttClient : IMqttClient
    {
        private const byte Connect = 0x10, Publish = 0x30, PubAck = 0x40, Subscribe = 0x82,
            PingReq = 0xC0, Disconnect = 0xE0;

        private readonly object sync = new object();
        private readonly Dictionary<ushort, TaskCompletionSource<byte[]>> pendingAcks =
            new Dictionary<ushort, TaskCompletionSource<byte[]>>();
        private MqttClientOptions options;
        private TcpClient tcpClient;
        private NetworkStream stream;
        private CancellationTokenSource connectionCts;
        private ushort lastPacketId;
        private volatile bool connected;

        public bool IsConnected => connected;

        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;

        /// <summary>
        /// Throws when the broker refuses the CONNECT or does not answer within the options'
        /// timeout. The same client may connect again after a disconnect.
        /// </summary>
        public async Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default)
        {
            if (connected)
                throw new InvalidOperationException("MQTT client is already connected");

            var client = new TcpClient();
            NetworkStream clientStream;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (timeout.Token.Register(client.Close))
            {
                timeout.CancelAfter(options.Timeout);
                try
                {
                    await client.ConnectAsync(options.Host, options.Port).ConfigureAwait(false);
                    clientStream = client.GetStream();
                    byte[] connect = Frame(Connect, EncodeConnect(options));
                    clientStream.Write(connect, 0, connect.Length);

                    var (header, body) = await ReadPacketAsync(clientStream).ConfigureAwait(false);
                    if (header != 0x20 || body.Length < 2)
                        throw new IOException("MQTT broker did not answer CONNECT with CONNACK");
                    // A refused CONNACK gives an IOException in this stub, where MQTTnet throws
                    // MqttConnectingFailedException carrying the connect result.
                    if (body[1] != 0)
                        throw new IOException($"MQTT broker refused the connection (CONNACK return code {body[1]})");
                }
                catch (Exception) when (timeout.IsCancellationRequested)
                {
                    client.Close();
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException($"MQTT connection to {options.Host}:{options.Port} timed out");
                }
                catch (Exception)
                {
                    client.Close();
                    throw;
                }
            }

            lock (sync)
            {
                this.options = options;
                tcpClient = client;
                stream = clientStream;
                connectionCts = new CancellationTokenSource();
                connected = true;
            }

            var token = connectionCts.Token;
            _ = Task.Run(() => ReceiveLoop(clientStream));
            _ = Task.Run(() => KeepAliveLoop(token));

            var handler = ConnectedAsync;
            if (handler != null)
                await handler(new MqttClientConnectedEventArgs()).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for the SUBACK and throws when the broker refuses the subscription.
        /// </summary>
        public async Task SubscribeAsync(MqttTopicFilter topicFilter, CancellationToken cancellationToken = default)
        {
            ushort packetId = NextPacketId();
            var body = new MemoryStream();
            WriteUInt16(body, packetId);
            WriteString(body, topicFilter.Topic);
            body.WriteByte((byte)topicFilter.QualityOfServiceLevel);

            byte[] subAck = await SendAndWaitForAck(Subscribe, packetId, body.ToArray(), cancellationToken).ConfigureAwait(false);
            // This stub throws an IOException on a refused subscription, where MQTTnet does not
            // throw and instead reports each topic's result code in the subscribe result it
            // returns.
            if (subAck.Length < 3 || subAck[2] == 0x80)
                throw new IOException($"MQTT broker refused the subscription to {topicFilter.Topic}");
        }

        /// <summary>
        /// At QoS 1 the message carries a packet id and the call waits for the broker's PUBACK.
        /// </summary>
        public async Task PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken = default)
        {
            int qos = (int)applicationMessage.QualityOfServiceLevel;
            byte header = (byte)(Publish | qos << 1 | (applicationMessage.Retain ? 1 : 0));
            ushort packetId = qos > 0 ? NextPacketId() : (ushort)0;

            var body = new MemoryStream();
            WriteString(body, applicationMessage.Topic);
            if (qos > 0)
                WriteUInt16(body, packetId);
            byte[] payload = applicationMessage.Payload ?? new byte[0];
            body.Write(payload, 0, payload.Length);

            if (qos > 0)
                await SendAndWaitForAck(header, packetId, body.ToArray(), cancellationToken).ConfigureAwait(false);
            else
                Send(header, body.ToArray());
        }

        /// <summary>
        /// Sends DISCONNECT, closes the connection and raises DisconnectedAsync, all before it
        /// returns.
        /// </summary>
        public Task DisconnectAsync()
        {
            try
            {
                Send(Disconnect, new byte[0]);
            }
            catch (Exception)
            {
                // The connection is already gone; closing it below is all that is left.
            }

            return CloseConnection() ? RaiseDisconnected(null, MqttClientDisconnectReason.NormalDisconnection) : Task.CompletedTask;
        }

        public void Dispose()
        {
            CloseConnection();
        }

        private async Task ReceiveLoop(NetworkStream source)
        {
            try
            {
                while (true)
                {
                    var (header, body) = await ReadPacketAsync(source).ConfigureAwait(false);
                    // Only PUBLISH, PUBACK and SUBACK are acted on here; every other packet,
                    // PINGRESP included, is read and dropped. The QoS 2 exchange that MQTTnet
                    // carries out does not exist in this stub.
                    switch (header >> 4)
                    {
                        case 3:
                            await ReceivePublish(header, body).ConfigureAwait(false);
                            break;
                        case 4: // PUBACK
                        case 9: // SUBACK
                            TaskCompletionSource<byte[]> ack;
                            lock (sync)
                            {
                                ushort packetId = (ushort)(body[0] << 8 | body[1]);
                                if (pendingAcks.TryGetValue(packetId, out ack))
                                    pendingAcks.Remove(packetId);
                            }
                            ack?.TrySetResult(body);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a connection that was not closed on purpose counts as lost.
                if (source == stream && CloseConnection())
                    await RaiseDisconnected(ex, MqttClientDisconnectReason.ConnectionLost).ConfigureAwait(false);
            }
        }

        private async Task ReceivePublish(byte header, byte[] body)
        {
            int qos = (header >> 1) & 3;
            int topicLength = body[0] << 8 | body[1];
            string topic = Encoding.UTF8.GetString(body, 2, topicLength);
            int offset = 2 + topicLength;
            ushort packetId = 0;
            if (qos > 0)
            {
                packetId = (ushort)(body[offset] << 8 | body[offset + 1]);
                offset += 2;
            }

            var payload = new byte[body.Length - offset];
            Array.Copy(body, offset, payload, 0, payload.Length);

            var handler = ApplicationMessageReceivedAsync;
            if (handler != null)
            {
                var message = new MqttApplicationMessage
                {
                    Topic = topic,
                    Payload = payload,
                    QualityOfServiceLevel = (Protocol.MqttQualityOfServiceLevel)qos,
                    Retain = (header & 1) != 0
                };
                await handler(new MqttApplicationMessageReceivedEventArgs(message)).ConfigureAwait(false);
            }

            if (qos == 1)
                Send(PubAck, new[] { (byte)(packetId >> 8), (byte)packetId });
        }

        /// <summary>
        /// Sends PINGREQ at half the keep-alive period; a failed send is left for the receive loop
        /// to notice as a lost connection.
        /// </summary>
        private async Task KeepAliveLoop(CancellationToken token)
        {
            var interval = TimeSpan.FromTicks(options.KeepAlivePeriod.Ticks / 2);
            if (interval <= TimeSpan.Zero)
                return;

            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(interval, token).ConfigureAwait(false);
                    Send(PingReq, new byte[0]);
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task<byte[]> SendAndWaitForAck(byte header, ushort packetId, byte[] body, CancellationToken cancellationToken)
        {
            var ack = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync)
                pendingAcks[packetId] = ack;
            Send(header, body);

            var finished = await Task.WhenAny(ack.Task, Task.Delay(options.Timeout, cancellationToken)).ConfigureAwait(false);
            if (finished != ack.Task)
            {
                lock (sync)
                    pendingAcks.Remove(packetId);
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("MQTT broker did not acknowledge in time");
            }
            return await ack.Task.ConfigureAwait(false);
        }

        private void Send(byte header, byte[] body)
        {
            byte[] packet = Frame(header, body);
            lock (sync)
            {
                // Sending while disconnected throws InvalidOperationException in this stub, where
                // MQTTnet throws MqttClientNotConnectedException.
                if (!connected)
                    throw new InvalidOperationException("MQTT client is not connected");
                stream.Write(packet, 0, packet.Length);
            }
        }

        /// <summary>
        /// Returns true only for the call that found the client connected, so one loss raises
        /// DisconnectedAsync once.
        /// </summary>
        private bool CloseConnection()
        {
            List<TaskCompletionSource<byte[]>> waiting;
            lock (sync)
            {
                if (!connected)
                    return false;
                connected = false;
                connectionCts.Cancel();
                tcpClient.Close();
                waiting = new List<TaskCompletionSource<byte[]>>(pendingAcks.Values);
                pendingAcks.Clear();
            }

            foreach (var ack in waiting)
                ack.TrySetException(new IOException("MQTT connection closed"));
            return true;
        }

        private Task RaiseDisconnected(Exception exception, MqttClientDisconnectReason reason)
        {
            var handler = DisconnectedAsync;
            return handler != null ? handler(new MqttClientDisconnectedEventArgs(exception, reason)) : Task.CompletedTask;
        }

        private ushort NextPacketId()
        {
            lock (sync)
            {
                lastPacketId = (ushort)(lastPacketId % ushort.MaxValue + 1);
                return lastPacketId;
            }
        }

        private static byte[] EncodeConnect(MqttClientOptions options)
        {
            var body = new MemoryStream();
            WriteString(body, "MQTT");
            body.WriteByte(4); // protocol level 3.1.1

            byte flags = (byte)(options.CleanSession ? 0x02 : 0);
            if (options.Username != null)
                flags |= 0x80;
            if (options.Password != null)
                flags |= 0x40;
            body.WriteByte(flags);
            WriteUInt16(body, (ushort)options.KeepAlivePeriod.TotalSeconds);

            WriteString(body, options.ClientId ?? "");
            if (options.Username != null)
                WriteString(body, options.Username);
            if (options.Password != null)
                WriteString(body, options.Password);
            return body.ToArray();
        }

        private static byte[] Frame(byte header, byte[] body)
        {
            var packet = new MemoryStream();
            packet.WriteByte(header);
            int length = body.Length;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            return packet.ToArray();
        }

        private static async Task<(byte header, byte[] body)> ReadPacketAsync(Stream source)
        {
            byte header = (await ReadExactAsync(source, 1).ConfigureAwait(false))[0];
            int length = 0, multiplier = 1;
            byte digit;
            do
            {
                digit = (await ReadExactAsync(source, 1).ConfigureAwait(false))[0];
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            } while ((digit & 0x80) != 0);
            return (header, await ReadExactAsync(source, length).ConfigureAwait(false));
        }

        private static async Task<byte[]> ReadExactAsync(Stream source, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = await source.ReadAsync(buffer, read, count - read).ConfigureAwait(false);
                if (n == 0)
                    throw new EndOfStreamException("MQTT broker closed the connection");
                read += n;
            }
            return buffer;
        }

        private static void WriteString(Stream target, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteUInt16(target, (ushort)bytes.Length);
            target.Write(bytes, 0, bytes.Length);
        }

        private static void WriteUInt16(Stream target, ushort value)
        {
            target.WriteByte((byte)(value >> 8));
            target.WriteByte((byte)value);
        }
    }
}

/*
 * Wraps one accepted TCP connection. A background thread reads and logs incoming bytes until the
 * peer closes. Outgoing data is queued in a bounded channel and drained by a single async loop
 * that writes it to the stream. Direct Send, the send loop and Disconnect all take _sendLock, so a
 * stream write never overlaps another write or a close. A static Clients registry maps ids to
 * handlers; entries are added in StartHandling and removed on disconnect, write failure or enqueue
 * timeout. Byte counters record only data actually written to the stream.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace BriviTro
{
    public class ClientHandler
    {
        private TcpClient _client;
        private NetworkStream _stream;
        private Thread _clientThread;
        private Guid _clientId;
        /// <summary>
        /// Static registry shared by every handler; it is separate from ClientManager's own
        /// dictionary, and each is cleaned up on its own path.
        /// </summary>
        public static ConcurrentDictionary<Guid, ClientHandler> Clients { get; } = new ConcurrentDictionary<Guid, ClientHandler>();
        public Guid ClientId { get => _clientId; private set => _clientId = value; }
        public DateTime ConnectedTime { get; private set; }
        public string RemoteEndPoint { get; private set; }
        public event Action<Guid> ClientDisconnected;
        public event Action<string> LogMessage;

        // Summary tracking
        public long DailyBytesSent { get; private set; }
        /// <summary>
        /// Length of the most recent successful stream write; DailyBytesSent adds up all writes
        /// until ResetDailyBytes.
        /// </summary>
        public int LastSentBytes { get; private set; }
        private readonly object _sendLock = new object();

        // ASYNCHRONOUS SEND CHANNEL INFRASTRUCTURE (Producer-Consumer with Channel<T>)
        // This ensures non-blocking writes and backpressure protection per client

        /// <summary>Default bounded channel capacity (packets buffered per client)</summary>
        private const int DefaultSendChannelCapacity = 4096;

        /// <summary>Bounded channel for queuing outbound data with backpressure</summary>
        private readonly Channel<byte[]> _sendChannel;

        /// <summary>
        /// The send loop starts here, before StartHandling assigns ClientId, so data queued right
        /// after construction is already drained.
        /// </summary>
        public ClientHandler(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            ConnectedTime = DateTime.Now;
            // Falls back to "UNKNOWN" when the socket reports no remote endpoint.
            RemoteEndPoint = client.Client.RemoteEndPoint?.ToString() ?? "UNKNOWN";
            DailyBytesSent = 0;
            LastSentBytes = 0;

            // Initialize bounded send channel with backpressure
            var channelOptions = new BoundedChannelOptions(DefaultSendChannelCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.Wait
            };
            // Holds up to 4096 packets; with Wait mode a full queue makes TryWrite return false
            // instead of dropping data, and SingleReader matches the one SendLoopAsync consumer.
            _sendChannel = Channel.CreateBounded<byte[]>(channelOptions);

            // Start background send loop (consumer of send channel)
            _ = Task.Run(SendLoopAsync);
        }

        /// <summary>
        /// Call once after construction: it registers the handler under the given id and starts the
        /// receive thread.
        /// </summary>
        public void StartHandling(Guid clientId)
        {
            this.ClientId = clientId;
            Clients.TryAdd(ClientId, this);
            // A background thread does not keep the process alive at shutdown.
            _clientThread = new Thread(ReceiveLoop);
            _clientThread.IsBackground = true;
            _clientThread.Start();
        }

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[8192];
            try
            {
                while (_client != null && _client.Connected)
                {
                    // Blocks until data arrives; a return of 0 means the peer closed the
                    // connection, which ends the loop.
                    int bytesRead = _stream.Read(buffer, 0, buffer.Length);
                    if (bytesRead == 0) break; // disconnected
                    string data = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    LogMessage?.Invoke($"Client ({ClientId}) received: {data}");
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"Client ({ClientId}) processing error: {ex.Message}");
            }
            finally
            {
                // Cleanup order: close the socket and queue, drop the handler from the registry,
                // then raise ClientDisconnected so ClientManager removes it as well.
                Disconnect();
                Clients.TryRemove(ClientId, out _);
                ClientDisconnected?.Invoke(ClientId);
            }
        }

        /// <summary>
        /// Ends when Disconnect completes the writer and the queue is drained, when the connection
        /// is found closed, or after a write error.
        /// </summary>
        private async Task SendLoopAsync()
        {
            try
            {
                // Continuously read from channel and send to client
                await foreach (var dataBytes in _sendChannel.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    if (dataBytes == null || dataBytes.Length == 0)
                        continue;

                    // Log outgoing packet
                    try
                    {
                        // Every outgoing packet is decoded as UTF-8 for the trace log; a logging
                        // failure never stops the send.
                        string dataText = Encoding.UTF8.GetString(dataBytes);
                        SymbolTraceLogger.LogOutgoingPacket(dataText);
                    }
                    catch
                    {
                        // Safe fallback – continue even if logging fails
                    }

                    // GÖNDERME: KUYRUKTAN ÇEK VE TCP UZERINDEN BTH'YA GONDER
                    try
                    {
                        // Shares the lock with Send and Disconnect so a packet is never split by
                        // another write or by a close.
                        lock (_sendLock)
                        {
                            // Once the connection is closed, the loop exits and any packets still
                            // queued are discarded.
                            if (_client != null && _client.Connected && _stream != null)
                            {
                                _stream.Write(dataBytes, 0, dataBytes.Length);
                                int len = dataBytes.Length;
                                LastSentBytes = len;
                                DailyBytesSent += len;
                            }
                            else
                            {
                                // Client disconnected, exit send loop
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                            LogMessage?.Invoke($"Client ({ClientId}) send loop error: {ex.Message}");
                            // Disconnect completes the writer, so later EnqueueSend calls fail and
                            // remove the client instead of queuing data nobody reads.
                            try { Disconnect(); } catch { }
                            // Exit the loop on send error to avoid tight retry loop
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"Client ({ClientId}) send loop crashed: {ex.Message}");
            }
        }

        /// <summary>
        /// High-performance binary enqueue: preferred high-throughput path.
        /// </summary>
        public int EnqueueSend(byte[] dataBytes)
        {
            // Null or empty input returns 0, which callers read as nothing sent rather than as an
            // error.
            if (dataBytes == null || dataBytes.Length == 0) return 0;

            try
            {
                // Kanala yaz (await yerine TryWrite - non-blocking)
                if (_sendChannel.Writer.TryWrite(dataBytes))
                {
                    // Returns the queued length, not bytes written; callers count it as sent
                    // before the send loop actually writes it.
                    return dataBytes.Length;
                }

                // Kuyruk dolu - timeout ile bekle
                try
                {
                    Logger.LogInfo($"Client ({ClientId}) enqueue: channel full, waiting with timeout for {dataBytes.Length} bytes");
                }
                catch { }

                // WriteAsync waits for free space, and Wait blocks the calling thread for up to 5
                // seconds; if the writer has been completed the task faults, Wait throws, and the
                // outer catch removes the client.
                var writeTask = _sendChannel.Writer.WriteAsync(dataBytes).AsTask();
                if (!writeTask.Wait(TimeSpan.FromSeconds(5)))
                {
                    // 5 saniye içinde bitmedi - yavaş client, bağlantıyı kes
                    Logger.LogInfo($"Client ({ClientId}) enqueue timeout after 5 seconds, disconnecting slow client.");
                    try { Disconnect(); } catch { }
                    Clients.TryRemove(ClientId, out _);
                    // -1 tells the caller the client was dropped; Disconnect has already removed
                    // it from Clients.
                    return -1;
                }
                else
                {
                    return dataBytes.Length;
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"Client ({ClientId}) enqueue send error: {ex.Message}");
                Logger.LogException(ex, $"ClientHandler.EnqueueSend ({ClientId})");
                // On unexpected errors, remove client to avoid dead connections
                try { Disconnect(); } catch { }
                Clients.TryRemove(ClientId, out _);
                return -1;
            }
        }

        /// <summary>
        /// Legacy string-based enqueue; prefer byte[] path for broadcasts.
        /// </summary>
        public int EnqueueSend(string data)
        {
            // An empty string encodes to zero bytes, so it also returns 0.
            if (data == null) return 0;
            var bytes = Encoding.UTF8.GetBytes(data);
            return EnqueueSend(bytes);
        }

        /// <summary>
        /// Optimized binary send: avoids repeated UTF-8 encoding of same payload.
        /// </summary>
        public int Send(byte[] dataBytes)
        {
            // Writes straight to the stream, bypassing the queue; the shared lock keeps its bytes
            // from landing inside a queued packet.
            if (dataBytes == null || dataBytes.Length == 0) return 0;

            try
            {
                lock (_sendLock)
                {
                    if (_client != null && _client.Connected && _stream != null)
                    {
                        _stream.Write(dataBytes, 0, dataBytes.Length);
                        int bytes = dataBytes.Length;
                        LastSentBytes = bytes;
                        DailyBytesSent += bytes;
                        return bytes;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"Client ({ClientId}) send error: {ex.Message}");
                Disconnect();
                Clients.TryRemove(ClientId, out _);
                return -1;
            }
            // Reached when the connection is already closed; returns 0 without removing the
            // client.
            return 0;
        }

        /// <summary>
        /// Legacy string-based API: will be slower - prefer Send(byte[]) for high-frequency sends.
        /// </summary>
        public void Send(string data)
        {
            if (data == null) return;
            Send(Encoding.UTF8.GetBytes(data));
        }

        public void Disconnect()
        {
            try
            {
                try
                {
                    // Signal send loop to exit by completing the channel writer
                    try { _sendChannel.Writer.Complete(null); } catch { }
                    lock (_sendLock)
                    {
                        _stream?.Close();
                        _client?.Close();
                    }
                }
                catch { }
            }
            finally
            {
                // Runs even if closing throws, so a disconnected handler never stays in the
                // registry.
                Clients.TryRemove(ClientId, out _);
            }
        }
        public static bool TryGetClient(Guid id, out ClientHandler handler)
        {
            return Clients.TryGetValue(id, out handler);
        }

        public static int GetClientCount()
        {
            return Clients.Count;
        }

        // Reset daily counter
        public void ResetDailyBytes()
        {
            // Clears both counters; called by ClientManager.ResetDailyTotals.
            DailyBytesSent = 0;
            LastSentBytes = 0;
        }
    }
}

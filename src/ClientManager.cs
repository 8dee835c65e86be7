/*
 * Listens for TCP clients on the given port on a background thread, wraps each connection in a
 * ClientHandler and tracks it in _activeClients, raising events for the UI and updating
 * IBOFStatistics. DistributeData encodes a string once and queues it to every client. A client
 * leaves the dictionary when its handler raises ClientDisconnected at the end of its receive loop,
 * or when Stop removes all clients. Stop closes the listener, disconnects every client and waits
 * up to two seconds for the listener thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BriviTro
{
    public class ClientManager
    {
        private TcpListener _listener;
        private Thread _listenerThread;
        private const int ClientPort = 8080;
        public event Action<ConcurrentDictionary<Guid, ClientHandler>> ClientListUpdated;
        public event Action<Guid, ClientHandler> ClientAdded;
        public event Action<Guid> ClientRemoved;
        public event Action<string> LogMessage;
        public event Action<int> ClientCountChanged;
        public event Action<long> BytesSentUpdate;
        public event Action<Guid, long, long> ClientBytesSentUpdated; // args: clientId, lastSent, dailyTotal
        /// <summary>
        /// This manager's own client list, distinct from the static ClientHandler.Clients registry.
        /// </summary>
        private ConcurrentDictionary<Guid, ClientHandler> _activeClients = new ConcurrentDictionary<Guid, ClientHandler>();

        private readonly int _port;
        /// <summary>
        /// Volatile so the listener thread sees the flag that Stop sets.
        /// </summary>
        private volatile bool _isStopping = false;

        public ClientManager(int port)
        {
            _port = port;
            _listener = new TcpListener(IPAddress.Any, port);
        }

        public void Start()
        {
            try
            {
                // Cleared here so the same manager can be started again after Stop.
                _isStopping = false;
                _listener.Start();
                LogMessage?.Invoke($"Client Manager başlatıldı. Bağlantılar {_port} portundan bekleniyor...");
                _listenerThread = new Thread(ListenForClients);
                _listenerThread.IsBackground = true;
                _listenerThread.Start();
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("Client Manager başlatma hatası: " + ex.Message);
            }
        }

        private void ListenForClients()
        {
            try
            {
                while (!_isStopping)
                {
                    TcpClient client;
                    try
                    {
                        // Blocks until a client connects; Stop makes it throw one of the two
                        // exceptions caught below, which end the loop.
                        client = _listener.AcceptTcpClient();
                    }
                    catch (SocketException ex)
                    {
                        // Listener stopped or failed – log and exit
                        LogMessage?.Invoke("Listener stopped/failed: " + ex.Message);
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        // Listener disposed after Stop()
                        break;
                    }

                    if (client == null) continue;

                    var handler = new ClientHandler(client);
                    // The id is generated here and handed to the handler, so both dictionaries use
                    // the same key.
                    Guid clientId = Guid.NewGuid();
                    // Subscribed before StartHandling, so a client that drops at once still
                    // triggers RemoveClient.
                    handler.ClientDisconnected += RemoveClient;
                    handler.LogMessage += LogMessage;

                    // A new Guid makes a failed add practically impossible; if it does fail, the
                    // socket is closed and the handler is never started.
                    if (_activeClients.TryAdd(clientId, handler))
                    {
                        handler.StartHandling(clientId);
                        LogMessage?.Invoke($"Yeni client bağlandı: {clientId} ({client.Client.RemoteEndPoint})");
                        // The shared statistic and the event both take the count after the add.
                        IBOFStatistics.CurrentClientCount = _activeClients.Count;
                        ClientCountChanged?.Invoke(_activeClients.Count);

                        // Notify UI of the specific new client
                        ClientAdded?.Invoke(clientId, handler);
                        ClientListUpdated?.Invoke(_activeClients);
                    }
                    else
                    {
                        try { client.Close(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("Client dinleme hatası: " + ex.Message);
            }
            finally
            {
                LogMessage?.Invoke("ListenForClients thread exiting.");
            }
        }

        public void Stop()
        {
            // Set before stopping the listener so the accept loop exits instead of waiting for the
            // next client.
            _isStopping = true;

            // Stop listener first
            try { _listener.Stop(); } catch (Exception ex) { LogMessage?.Invoke("Error stopping listener: " + ex.Message); }

            // Disconnect all clients and notify UI
            var keys = _activeClients.Keys.ToList();
            // Iterates a copy of the keys, so removals during the loop do not disturb the
            // enumeration.
            foreach (var clientId in keys)
            {
                // Removing before Disconnect means a later ClientDisconnected finds nothing in
                // RemoveClient and raises no second set of events.
                if (_activeClients.TryRemove(clientId, out var handler))
                {
                    try { handler?.Disconnect(); } catch { }
                    ClientRemoved?.Invoke(clientId);
                }
            }
            // Also drops any client added while the loop above was running.
            _activeClients.Clear();
            IBOFStatistics.CurrentClientCount = 0;
            ClientCountChanged?.Invoke(0);
            ClientListUpdated?.Invoke(_activeClients);

            // Wait for listener thread to exit (but don't proceed if it doesn't die)
            try
            {
                if (_listenerThread != null && _listenerThread.IsAlive)
                {
                    // Waits at most 2 seconds; on timeout Stop only logs and returns.
                    if (!_listenerThread.Join(2000))
                    {
                        LogMessage?.Invoke("Listener thread did not terminate within timeout.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("Error waiting for listener thread: " + ex.Message);
            }

            LogMessage?.Invoke("Client Manager durduruldu.");
        }

        public void DistributeData(string data)
        {
            // With no clients the string is not even encoded.
            if (_activeClients.IsEmpty) return;

            // Encode once to avoid repeated UTF-8 conversions per client
            byte[] payloadBytes = Encoding.UTF8.GetBytes(data);
            long totalSent = 0;

            foreach (var kvp in _activeClients)
            {
                Guid id = kvp.Key;
                ClientHandler handler = kvp.Value;

                // Every client gets the same byte array; EnqueueSend can wait up to 5 seconds for
                // a client whose queue is full, and clients are served one after another.
                int sent = handler.EnqueueSend(payloadBytes);
                if (sent > 0)
                {
                    totalSent += sent;
                    // Reports the queued length together with the handler's daily total, which
                    // counts only bytes already written.
                    ClientBytesSentUpdated?.Invoke(id, sent, handler.DailyBytesSent);
                }
                else if (sent < 0)
                {
                    // handler will have been removed internally
                }
            }

            // Only bytes queued successfully count; for example three clients taking 120 bytes
            // each add 360 to the statistic.
            if (totalSent > 0)
            {
                IBOFStatistics.ClientDataBytesSent += totalSent;
                BytesSentUpdate?.Invoke(totalSent);
            }
        }

        /// <summary>
        /// Called from a handler's receive thread; the TryRemove guard makes sure the events fire
        /// only once per client.
        /// </summary>
        private void RemoveClient(Guid clientId)
        {
            if (_activeClients.TryRemove(clientId, out _))
            {
                LogMessage?.Invoke($"Client bağlantısı kesildi: {clientId}. Kalan client sayısı: {_activeClients.Count}");
                IBOFStatistics.CurrentClientCount = _activeClients.Count;
                ClientCountChanged?.Invoke(_activeClients.Count);
                ClientRemoved?.Invoke(clientId);
                ClientListUpdated?.Invoke(_activeClients);
            }
        }

        public ConcurrentDictionary<Guid, ClientHandler> GetActiveClients()
        {
            // Returns the live dictionary, not a copy, so callers see later changes.
            return _activeClients;
        }

        public void ResetDailyTotals()
        {
            foreach (var handler in _activeClients.Values)
            {
                try
                {
                    handler.ResetDailyBytes();
                    // Reports 0 for the last send along with the freshly cleared daily total, so
                    // the UI shows the reset.
                    ClientBytesSentUpdated?.Invoke(handler.ClientId, 0, handler.DailyBytesSent);
                }
                catch { }
            }
        }
    }
}

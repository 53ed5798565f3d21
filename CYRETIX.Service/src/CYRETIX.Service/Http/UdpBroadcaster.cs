/*
 * Repeatedly sends one UTF-8 message as a UDP broadcast on the port given by _requests, or listens
 * on that port and hands each received datagram, with its sender, to a callback. Each mode runs as
 * a loop on its own background task, stopped through its own CancellationTokenSource. Starting
 * either mode cancels both running loops first, so at most one loop is asked to keep running at a
 * time. Both loops log and end on any socket or other error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CYRETIX.Interop.Interfaces;
using Serilog;

namespace CYRETIX.Service.Http
{
    public class UdpBroadcaster
    {
        protected ICyretixMitevexRequests _requests;

        private CancellationTokenSource _broadcastCts;
        private Task  _broadcastTask;
        /// <summary>
        /// These flags record the mode last requested; a loop that ends on an error does not clear
        /// them.
        /// </summary>
        public  bool IsBroadcasting;

        private CancellationTokenSource _listenCts;
        private Task                    _listenTask;
        public  bool                    IsListening;

        public UdpBroadcaster(ICyretixMitevexRequests requests)
        {
            Log.Verbose("Initializing UdpBroadcaster class.");
            _requests = requests;
        }

        public void BeginBroadcasting(string message, TimeSpan interval)
        {
            IsBroadcasting = true;
            // Listening is cancelled too, since both modes share the same UDP port.
            IsListening    = false;
            _listenCts?.Cancel();
            _broadcastCts?.Cancel(); // an earlier broadcast ends

            _broadcastCts = new CancellationTokenSource();
            var token = _broadcastCts.Token; // this loop's own token, not a later one

            _broadcastTask = Task.Run(() =>
            {
                using var client = new UdpClient();
                // The port is read once per start, so a later change to UdpPort takes effect only
                // on the next BeginBroadcasting.
                var endpoint = new IPEndPoint(IPAddress.Broadcast, (int)_requests.UdpPort);
                var data     = Encoding.UTF8.GetBytes(message);

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        client.Send(data, data.Length, endpoint);
                        // Waiting on the token's handle rather than sleeping lets a cancel wake
                        // the loop at once instead of after a full interval.
                        token.WaitHandle.WaitOne(interval);
                    }
                    catch (SocketException sex) when (sex.SocketErrorCode == SocketError.Interrupted)
                    {
                        Log.Verbose(sex, "Broadcast operation has been cancelled");
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "An unknown error occurred while broadcasting UDP messages.");
                        break;
                    }
                }
            });
        }

        public void StopBroadcasting()
        {
            IsBroadcasting = false;
            _broadcastCts?.Cancel();
        }

        public void BeginListening(Action<IPEndPoint, string> callback)
        {
            IsBroadcasting = false;
            IsListening    = true;
            _broadcastCts?.Cancel();
            _listenCts?.Cancel();

            _listenCts = new CancellationTokenSource();
            var token = _listenCts.Token;

            _listenTask = Task.Run(() =>
            {
                // Binding to the port is what lets this client receive the broadcasts the other
                // mode sends.
                using var client = new UdpClient((int)_requests.UdpPort);
                // Receive blocks with no timeout, so closing the client on cancel is what unblocks
                // it and ends the loop.
                using var registration = token.Register(client.Close);

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Receive overwrites this with the sender's address and port.
                        var endpoint = new IPEndPoint(IPAddress.Any, (int)_requests.UdpPort);
                        var data     = client.Receive(ref endpoint);
                        var message  = Encoding.UTF8.GetString(data);

                        // A cancel can land after a datagram has arrived; this check keeps the
                        // callback from running after StopListening or a mode switch.
                        if (!token.IsCancellationRequested)
                        {
                            try
                            {
                                callback(endpoint, message);
                            }
                            catch (Exception ex) // one message's failure does not end listening
                            {
                                Log.Error(ex, "An error occurred while handling a UDP message.");
                            }
                        }
                    }
                    catch (SocketException sex) when (sex.SocketErrorCode == SocketError.Interrupted)
                    {
                        Log.Verbose(sex, "Listen operation has been cancelled.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "An unknown error occurred while listening for UDP messages.");
                        break;
                    }
                }
            });

        }

        public void StopListening()
        {
            IsListening = false;
            _listenCts?.Cancel();
        }
    }
}

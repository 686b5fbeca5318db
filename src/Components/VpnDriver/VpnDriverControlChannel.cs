/*
 * Turns the driver's shared control channel, which carries messages for many sites, into a text
 * message stream for a single site id. Incoming messages for this site are serialized to JSON and
 * queued in an unbounded channel for ReadMessageAsync. A connection loss, or a send-to error for
 * this site, cancels a token so that reads fail with IOException. Outgoing text is buffered until
 * a newline arrives, then parsed as one JSON document and sent tagged with the site id. Dispose
 * unsubscribes from the shared channel, cancels reads and completes the queue.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Because the queue is unbounded, TryWrite is never refused for capacity. It only fails
        /// after Dispose has completed the writer, and then the message is dropped.
        /// </summary>
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
        /// <summary>
        /// Holds partial writes until a newline arrives. It is read and reset only under
        /// _writeLock.
        /// </summary>
        private string _sendBuffer = "";
        private readonly object _writeLock = new();


        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        private void FilterIncomingMessage(string siteId, object message)
        {
            // Every instance sees every site's messages, so messages addressed to other sites are
            // ignored here.
            if (siteId != _siteId)
            {
                return;
            }

            var json = Serializer.ToJson(message);
            try
            {
                _incomingMessages.Writer.TryWrite(json);
            }
            catch (InvalidOperationException)
            {
                // Operation done after channel close.
            }
        }

        void ConnectionChanged(bool connected)
        {
            if (!connected)
            {
                // A CancellationTokenSource cannot be reset, so after one disconnect every later
                // read on this instance fails.
                _cancellationTokenSource.Cancel();
            }
        }

        void Disconnect(string siteId)
        {
            if (siteId != _siteId)
            {
                return;
            }
            _cancellationTokenSource.Cancel();
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                // Cancellation and a completed writer are both mapped to IOException below, so
                // callers handle a single exception type.
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public void SendMessage(string message)
        {
            lock (_writeLock)
            {
                _sendBuffer += message;
                // For example, "{\"a\":" is only buffered. A following "1}\n" finds the newline
                // and the whole buffer, "{\"a\":1}\n", is sent. Any text after the newline is
                // parsed along with it.
                var delimiterIndex = _sendBuffer.IndexOf('\n');
                if (delimiterIndex == -1)
                {
                    return;
                }

                var data = _sendBuffer;
                // The buffer is cleared before parsing, so input that JsonDocument.Parse rejects
                // is discarded together with the thrown exception.
                _sendBuffer = "";

                var document = JsonDocument.Parse(data);
                var contract = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId, Message = document
                };
                // The send happens inside the lock, so messages from concurrent callers leave in
                // the order their newlines were buffered.
                _vpnDriverCommunication.SendControlChannelMessage(contract);
            }
        }

        public Task SendMessageAsync(string message)
        {
            // Runs on the thread pool; the lock still serializes sends, but two concurrent async
            // calls may enter it in either order.
            return Task.Run(() =>
            {
                SendMessage(message);
            });
        }

        public void Dispose()
        {
            try
            {
                _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
                _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
                _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
                // Cancelling before Complete makes any pending read fail as a lost connection
                // rather than as a closed channel.
                _cancellationTokenSource.Cancel();
                _incomingMessages.Writer.Complete();
            }
            catch (ThreadAbortException)
            {
            }
        }
    }
}

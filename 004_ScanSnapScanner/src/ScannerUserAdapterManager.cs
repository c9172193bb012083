/*
 * Runs the client-facing TCP server on port 10843 and creates a ScannerUserAdapter for every
 * accepted channel. Each channel is kept with its adapter in a list until the channel closes. Stop
 * shuts the listener and closes every open channel.
 */
using System.Collections.Generic;

namespace ScanSnapScanner
{
    public class ScannerUserAdapterManager
    {
        class ChannelInfo
        {
            public TcpChannel Channel { get; set; }
            public ScannerUserAdapter Adapter { get; set; }

        }

        TcpListener listener;
        bool isRunning;
        List<ChannelInfo> channels = new List<ChannelInfo>();
        Scanner scanner;
        public ScannerUserAdapterManager(Scanner scanner)
        {
            this.scanner = scanner;
        }

        public void Start()
        {
            listener = new TcpListener();
            listener.Port = 10843;
            listener.Accepted += OnChannelCreated;
            listener.Start();

            new Logger().Trace(string.Format("ScanOberversTcpServer listen on port:{0}", listener.Port));
        }

        void OnChannelCreated(TcpChannel channel)
        {
            var adapter = new ScannerUserAdapter(channel, this.scanner);
            channels.Add(new ChannelInfo { Channel = channel, Adapter = adapter });
            // Subscribed after the adapter, so the adapter's own Closed handler runs first when
            // the channel closes.
            channel.Closed += Channel_Closed;
        }

        void Channel_Closed(IChannel channel)
        {
            ChannelInfo cin = null;
            // The loop keeps the last matching entry; if none matches, the list is left unchanged.
            for (int i = 0; i < channels.Count; i++)
            {
                if (channels[i].Channel == channel)
                {
                    cin = channels[i];
                }
            }
            if (cin != null)
            {
                channels.Remove(cin);
            }
        }

        public void Stop()
        {
            this.isRunning = false;
            listener.Stop();
            foreach (var ci in new List<ChannelInfo>(channels)) // a closed channel leaves the list
            {
                ci.Channel.Close();
            }
        }
    }
}

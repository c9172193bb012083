using System;

namespace ScanSnapScanner
{
    public interface IChannel
    {
        event Action<IChannel, byte[]> ReceivedMessage;
        event Action<IChannel> Closed;

        void Send(byte[] msg);
        void Close();
    }
}

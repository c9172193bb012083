/*
 * Converts between a ServerSocketMessageBase and its wire frame and acts on received messages. A
 * frame has a 4-byte total length at offset 0, a 4-byte protocol version at offset 4, and the
 * payload from offset 16. Received bytes are checked against their own length field and parsed,
 * while outgoing messages are serialized to JSON, encrypted and framed. SendNotification turns
 * occupy and release messages into hub notifications.
 */
using System;
using System.Globalization;
using System.Text;
using WellaFen.EvtaZo.Business.MainApplication.Common;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    public class SocketMessagePackage
    {
        public byte[] RawSocketBytes { get; private set; }

        public ServerSocketMessageBase BaseSocketMessage { get; private set; }

        public SocketMessagePackage(byte[] rawSocketBytes)
        {
            // Fewer than four bytes cannot hold the length field, so such input is rejected with
            // the same exception as null.
            if (rawSocketBytes == null || rawSocketBytes.Length < 4)
            {
                throw new ArgumentNullException();
            }
            var len = SocketProtocolUtil.GetIntFromByteArray(rawSocketBytes, 0);
            // The length field must equal the array size exactly; the receive loop builds buffers
            // of that size.
            if (rawSocketBytes.Length != len)
            {
                throw new ArgumentException();
            }
            RawSocketBytes = rawSocketBytes;
            // Versions 2 and 3 set the flag passed to GetStringFromByteArray; any other version
            // passes false. A payload that does not parse leaves BaseSocketMessage null instead of
            // throwing.
            var protocalVer = SocketProtocolUtil.GetIntFromByteArray(rawSocketBytes, 4);
            BaseSocketMessage = ServerSocketMessageBase.Parse(
                SocketProtocolUtil.GetStringFromByteArray(rawSocketBytes, 16, protocalVer == 2 || protocalVer == 3));
            
        }

        public SocketMessagePackage(ServerSocketMessageBase baseSocketMessage)
        {
            if (baseSocketMessage == null)
            {
                throw new ArgumentNullException();
            }
            BaseSocketMessage = baseSocketMessage;
            //获取添数协议加密之后的字节流
            var encryptedBytes = SocketProtocolUtil.EncryptBytesToTianShuProtocal(
                Encoding.UTF8.GetBytes(baseSocketMessage.ToString()), "YOUR-AES-KEY-16B",
                GlobalCache.TianShuAESInitRgbIV);
            // Adds 16 header bytes: for example, 48 encrypted bytes give a 64-byte frame whose
            // length field reads 64. Version 2 is written at offset 4 and bytes 8 to 15 stay zero,
            // so the receiving constructor reads such a frame with the version-2 flag.
            var pkgBytes = new byte[encryptedBytes.Length + 16];
            SocketProtocolUtil.SetIntToByteArray(pkgBytes, pkgBytes.Length, 0);
            SocketProtocolUtil.SetIntToByteArray(pkgBytes, 2, 4);
            encryptedBytes.CopyTo(pkgBytes, 16);
            RawSocketBytes = pkgBytes;
        }

        public void SendNotification()
        {
            // Received messages are ignored while GlobalCache reports no mobile connection.
            if (!GlobalCache.IsMobileConnected)
            {
                return;
            }
            if (BaseSocketMessage == null)
            {
                return;
            }
            Logger.WriteInfo("SocketMessagePackage", string.Format("Receive Message: ({0}){1}", (int)BaseSocketMessage.SocketMessageType, BaseSocketMessage.SocketMessageType));
            // Only the two occupy types cause any action; every other type is only logged above.
            switch (BaseSocketMessage.SocketMessageType)
            {
                case SocketMessageTypes.MobileUserOccupy:
                    {
                        // The cast holds because Parse maps MobileUserOccupy to
                        // MobileUserOccupyMessage. Raising only queues the notification.
                        // WriteRecord and ClearCache then run on the calling thread, which for
                        // received data is the socket receive thread.
                        var msg = (MobileUserOccupyMessage)BaseSocketMessage;
                        Logger.WriteInfo("MobileUserOccupy", msg.MobileUserId.ToString(CultureInfo.InvariantCulture));
                        MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage()
                            {
                                NotificationType = NotificationTypes.MobileUserOccupy,
                                Data = msg,
                            });
                        WriteRecordFunction.WriteRecord();
                        FileFunction.ClearCache();
                        break;
                    }
                case SocketMessageTypes.MobileUserReleaseOccupy:
                    {
                        var msg = (MobileUserReleaseOccupyMessage)BaseSocketMessage;
                        if (GlobalCache.CurrentMobileUser != null)
                        {
                            // The ids are compared as strings, so a user Id of "42" matches
                            // uid_mobile 42 in invariant formatting. Releases for any other user
                            // are ignored.
                            if (GlobalCache.CurrentMobileUser.Id == msg.MobileUserId.ToString(CultureInfo.InvariantCulture))
                            {
                                Logger.WriteInfo("MobileUserReleaseOccupy", msg.MobileUserId.ToString(CultureInfo.InvariantCulture));
                                MessageHubSuite.CurrentSuite.RaiseNotification(new NotificationMessage()
                                    {
                                        NotificationType = NotificationTypes.MobileUserReleaseOccupy,
                                        Data = msg,
                                    });
                                WriteRecordFunction.WriteRecord();
                                FileFunction.ClearCache();
                            }
                        }
                        break;
                    }
            }
        }
    }
}

/*
 * Base JSON contract for socket messages. ToString serializes the runtime type with
 * DataContractJsonSerializer, and that text is the payload SocketMessagePackage encrypts and
 * frames. Parse goes the other way: it reads the numeric type field with a regex and deserializes
 * into the matching subclass, returning null for anything it cannot map or read.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    [DataContract]
    public class ServerSocketMessageBase
    {
        /// <summary>
        /// Subclass constructors set this for outgoing messages. On deserialization the serializer
        /// does not run constructors, so the value comes from the JSON type field.
        /// </summary>
        [DataMember(Name = "type")]
        public SocketMessageTypes SocketMessageType { get; protected set; }

        /// <summary>
        /// 获取对应json对象的字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Uses GetType() so that subclass data members are written, not only the type field.
            var dataContractJsonSerializer = new DataContractJsonSerializer(GetType());
            using (var memoryStream = new MemoryStream())
            {
                dataContractJsonSerializer.WriteObject(memoryStream, this);
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// 从Json字符串获取Json对象
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static ServerSocketMessageBase Parse(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // The key must be quoted and the digits must follow the colon directly: {"type":4}
            // matches, while {"type": 4} does not and yields null. A key such as event_type is not
            // matched because the pattern begins with a quote.
            var typeMatch = new Regex("\\\"type\\\":(\\d+)", RegexOptions.Multiline);
            if (!typeMatch.IsMatch(json))
            {
                return null;
            }
            try
            {
                // Enum.Parse accepts any digit string, even one that names no SocketMessageTypes
                // member; such values reach default and return null. Overflow and deserialization
                // errors also end in the catch and return null.
                var type = (SocketMessageTypes)Enum.Parse(typeof(SocketMessageTypes), typeMatch.Match(json).Groups[1].Value);
                // SimpleEventNotify has no case, so received messages of that type parse to null.
                switch (type)
                {
                    case SocketMessageTypes.ReportPcInitData:
                        return Parse<PcInitInfo>(json);
                    case SocketMessageTypes.ReportUploadResult:
                        return Parse<ReportUploadFileResult>(json);
                    case SocketMessageTypes.ResponsePcInitData:
                        return Parse<ResponsePcInitData>(json);
                    case SocketMessageTypes.ResponseUploadResultReport:
                        return Parse<ResponseUploadResultReportData>(json);
                    case SocketMessageTypes.MobileUserOccupy:
                        return Parse<MobileUserOccupyMessage>(json);
                    case SocketMessageTypes.MobileUserReleaseOccupy:
                        return Parse<MobileUserReleaseOccupyMessage>(json);
                    case SocketMessageTypes.MobileUserDisconnected:
                        return Parse<MobileUserDisconnectMessage>(json);
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deserializes the whole JSON text as T. Failures propagate to the public Parse, which
        /// turns them into null.
        /// </summary>
        private static T Parse<T>(string json)
        {
            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var dataContractJsonSerializer = new DataContractJsonSerializer(typeof(T));
                return (T)dataContractJsonSerializer.ReadObject(memoryStream);
            }
        }
    }
}

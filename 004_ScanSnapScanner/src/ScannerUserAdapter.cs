/*
 * Connects one client channel to the Scanner. Each scanner event becomes a small XML message sent
 * as UTF-8 over the channel, and XML messages from the client can start a scan. The constructor
 * subscribes to both sides. When the channel closes, the adapter unsubscribes from the scanner so
 * no more messages are sent to it.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;

namespace ScanSnapScanner
{
    public class ScannerUserAdapter
    {
        IChannel channel;
        Scanner scanner;
        public ScannerUserAdapter(IChannel channel, Scanner scanner)
        {
            this.channel = channel;
            this.scanner = scanner;

            this.channel.ReceivedMessage += OnReceivedMessage;
            this.channel.Closed += Channel_Closed;

            this.scanner.ScanBegin += OnScanBegin;
            this.scanner.ScanEnd += OnScanEnd;
            this.scanner.ScannedImages += OnScannedImages;
            this.scanner.ErrorOccurred += OnErrorOccurred;
            this.scanner.ErrorResumed += OnErrorResumed;
        }

        /// <summary>
        /// Removing the handlers also drops the scanner's references to this adapter.
        /// </summary>
        void Channel_Closed(IChannel obj)
        {
            this.scanner.ScanBegin -= OnScanBegin;
            this.scanner.ScanEnd -= OnScanEnd;
            this.scanner.ScannedImages -= OnScannedImages;
            this.scanner.ErrorOccurred -= OnErrorOccurred;
            this.scanner.ErrorResumed -= OnErrorResumed;
        }

        private void OnScanBegin()
        {
            string xml = "<message><type>scan begin</type></message>";
            channel.Send(new UTF8Encoding().GetBytes(xml));
        }

        void OnScannedImages(string[] imgFiles)
        {
            var sb = new StringBuilder();
            sb.Append("<message><type>scanned images</type><imgFileList>");
            foreach (var f in imgFiles)
            {
                // Escape replaces XML special characters in each path, so the message stays
                // well-formed; for example, a&b.jpg becomes a&amp;b.jpg.
                sb.Append("<imgfile>" + System.Security.SecurityElement.Escape(f) + "</imgfile>");
            }
            sb.Append("</imgFileList></message>");
            channel.Send(new UTF8Encoding().GetBytes(sb.ToString()));

        }

        public void OnScanEnd()
        {
            string xml = "<message><type>scan end</type></message>";
            channel.Send(new UTF8Encoding().GetBytes(xml));
        }

        public void OnErrorOccurred()
        {
            string xml = "<message><type>scan error</type></message>";
            channel.Send(new UTF8Encoding().GetBytes(xml));
        }

        public void OnErrorResumed()
        {
            string xml = "<message><type>scan error resume</type></message>";
            channel.Send(new UTF8Encoding().GetBytes(xml));
        }

        void OnReceivedMessage(IChannel arg1, byte[] msgBuf)
        {
            var xmlStr = Encoding.UTF8.GetString(msgBuf);

            new Logger().Trace("        " + xmlStr);

            var xml = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities.
            xml.XmlResolver = null;
            try
            {
                xml.LoadXml(xmlStr);
            }
            catch (XmlException)
            {
                // Text that is not well-formed XML is ignored without a reply.
                return;
            }
            var typeNode = xml.SelectSingleNode("/message/type");
            var type = typeNode == null ? null : typeNode.InnerText;
            // A missing type element gives null and matches neither case. Echo writes to this
            // process's console, not to the channel.
            if (type == "echo")
            {
                Console.WriteLine("ScanSnapScanner");
            }
            else if (type == "start scan")
            {
                // Not awaited, so an exception from the scan stays in the returned task.
                this.scanner.ScanAsync();
            }
        }
    }
}

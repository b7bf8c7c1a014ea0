using System;
using System.Xml;

namespace MilaRo
{
    /// <summary>
    /// Represents a server response.
    /// </summary>
    public class ResponseMessage
    {
        private ResponseHeader mHeader;
        private string mContent;
        private XmlDocument myXml;
        private DateTime myStamp;

        /// <summary>
        /// Initializes the server response and instantiates the response header.
        /// </summary>
        /// <param name="header">Response header.</param>
        /// <param name="content">Response content.</param>
        public ResponseMessage(ResponseHeader header, string content)
        {
            mHeader = header;
            mContent = content;
            myXml = new XmlDocument();
            // XML is parsed only when the header announces content and content is present.
            // Otherwise, as for a header without Content-Size, Document is empty and Element is null.
            if (mHeader.GetHeaderInfo("Content-Size") != null && mHeader.ContentSize > 0 && content != null)
                myXml.LoadXml("<?xml version=\"1.0\" encoding=\"" + ClientConnection.ServerEncoding + "\" ?>" + content);
            // The stamp is taken after parsing, so it marks when this object was built.
            myStamp = DateTime.Now;
        }

        /// <summary>
        /// Returns the date/time the message was received.
        /// </summary>
        public DateTime Stamp { get { return myStamp; } }

        /// <summary>
        /// Returns the response content.
        /// </summary>
        public string Content { get { return mContent; } }

        /// <summary>
        /// Returns the response content as an XmlDocument.
        /// </summary>
        public XmlDocument Document { get { return myXml; } }

        /// <summary>
        /// Returns the document element.
        /// </summary>
        public XmlElement Element { get { return myXml.DocumentElement; } }

        /// <summary>
        /// Returns the response info.
        /// </summary>
        public ResponseHeader Header { get { return mHeader; } }

        /// <summary>
        /// True if the message is an event message.
        /// </summary>
        public bool isEvent { get { return mHeader.EventSequence != null; } }

        /// <summary>
        /// Returns the transaction id.
        /// </summary>
        public int TrID { get { return (mHeader.TransactionID); } }
    }

    /// <summary>
    /// Represents a server event message.
    /// </summary>
    public class EventMessage : ResponseMessage
    {
        private string myEventThread;
        private string myEventTimestamp;
        private string myEventType;
        private string myEventCode;
        private string myEventMessage;
        private XmlNodeList myEventNodes;
        private Watch myEventWatch;
        private WatchTypes myEventTypeE;
        private WatchCodes myEventCodeE;

        /// <summary>
        /// Initializes the member variables from the message.
        /// </summary>
        /// <param name="header">Response header.</param>
        /// <param name="content">Response content.</param>
        internal EventMessage(ResponseHeader header, string content)
            : base(header, content)
        {
            // Attributes are read right after the base constructor has parsed the content. The
            // content must therefore hold a root element, or Element is null here.
            EventAttributes();
        }

        /// <summary>
        /// Copy constructor (Base class to this).
        /// </summary>
        /// <param name="message">Base server response.</param>
        internal EventMessage(ResponseMessage message)
            : this(message.Header, message.Content)
        {
        }

        /// <summary>
        /// Initializes the event attributes.
        /// </summary>
        protected void EventAttributes()
        {
            XmlElement element = Element;

            // GetAttribute returns an empty string, never null, for a missing attribute. The empty
            // checks below depend on that.
            myEventThread = element.GetAttribute("thread");
            myEventTimestamp = element.GetAttribute("sent");
            myEventType = element.GetAttribute("type");
            myEventCode = element.GetAttribute("code");
            // InnerText joins the text of all child nodes, not just the direct text.
            myEventMessage = element.InnerText;
            myEventNodes = element.ChildNodes;

            // initialize event types
            myEventTypeE = WatchTypes.Unknown;
            if (myEventType != null && myEventType != "")
            {
                try
                {
                    // Parsing ignores case. A value that is missing or does not match keeps
                    // Unknown rather than throwing.
                    myEventTypeE = (WatchTypes)Enum.Parse(typeof(WatchTypes), myEventType, true);
                }
                catch
                {
                    // Invalid type...
                }

            }

            // initialize event codes
            myEventCodeE = WatchCodes.Unknown;
            if (myEventCode != null && myEventCode != "")
            {
                try
                {
                    // The code uses the same rule as the type: matching ignores case, and anything
                    // unknown stays Unknown.
                    myEventCodeE = (WatchCodes)Enum.Parse(typeof(WatchCodes), myEventCode, true);
                }
                catch
                {
                    // Invalid type...
                }
            }
        }

        /// <summary>
        /// Returns the event thread owner name.
        /// </summary>
        public string Thread { get { return myEventThread; } }

        /// <summary>
        /// Returns the event timestamp.
        /// </summary>
        public string Timestamp { get { return myEventTimestamp; } }

        /// <summary>
        /// Returns the event type string.
        /// </summary>
        public string LiteralType { get { return myEventType; } }

        /// <summary>
        /// Returns the event code.
        /// </summary>
        public string LiteralCode { get { return myEventCode; } }

        /// <summary>
        /// Returns the event type.
        /// </summary>
        public WatchTypes Type { get { return myEventTypeE; } }

        /// <summary>
        /// Returns the event message code.
        /// </summary>
        public WatchCodes Code { get { return myEventCodeE; } }

        /// <summary>
        /// Returns the event message body.
        /// </summary>
        public string Message { get { return myEventMessage; } }

        /// <summary>
        /// Returns the document element child nodes.
        /// </summary>
        public XmlNodeList Nodes { get { return myEventNodes; } }

        /// <summary>
        /// Returns the watch that triggered the event.
        /// </summary>
        public Watch RelatedWatch
        {
            get { return myEventWatch; }
            // Set by the code that dispatches the event. It stays null until then.
            internal set { myEventWatch = value; }
        }
    }
}

/*
 * Wraps a NameValueCollection of response header fields and reads each named field straight from
 * it on every access, with no caching. Text fields come back as stored, while the numeric fields
 * are run through int.Parse at read time. Because of this, a missing or malformed number throws
 * when its property is read, not when the object is built.
 */
using System.Collections.Specialized;
using System.Text;

namespace MilaRo
{
    /* A wrapper for accessing the contents of a header response. */
    public class ResponseHeader
    {
        /// <summary>
        /// Holds the caller's collection itself rather than a copy, so later changes to it show
        /// through every accessor.
        /// </summary>
        private NameValueCollection Table;

        /* Constructs a ResponseHeader. */
        public ResponseHeader(NameValueCollection table)
            => Table = table;
    
        /* Header Accessors. */
        public string HeaderContents
        {
            get
            {
                StringBuilder Contents = new StringBuilder();
                // Walks entries by index and writes one "Key: value\r\n" line each. For example,
                // From=a and Date=b give "From: a\r\nDate: b\r\n", and an empty table gives "".
                for(var i = 0; i < this.Table.Count; ++i)
                {
                    Contents.Append(this.Table.Keys[i]);
                    Contents.Append(": ");
                    Contents.Append(this.Table[i]);
                    Contents.Append("\r\n");
                }
                return Contents.ToString();
            }
        }
        /// <summary>
        /// The NameValueCollection indexer yields null when the key is absent.
        /// </summary>
        public string From
            => this.Table["From"];
        public string Date
            => this.Table["Date"];
        public string ContentType 
            => this.Table["Content-Type"];
        /// <summary>
        /// int.Parse throws if the field is absent (null), not numeric, or outside the int range.
        /// </summary>
        public int ContentSize
            => int.Parse(this.Table["Content-Size"]);
        public int TransactionID
            => int.Parse(this.Table["Transaction-ID"]);
        public string ReplySequence 
            => this.Table["Reply-Sequence"];
        public int ReturnCode
            => int.Parse(this.Table["Return-Code"]);
        public string ReturnMessage 
            => this.Table["Return-Message"];
        public string EventFrom 
            => this.Table["Event-From"];
        public string EventSequence 
            => this.Table["Event-Sequence"];
        public string Plugin 
            => this.Table["Plugin"];
        
        /* Returns a key in the table given the header information name. */
        public string GetHeaderInfo(string name) => this.Table[name];
    }
}

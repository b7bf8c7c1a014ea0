using System;
using System.Xml;

namespace MilaRo
{
    /// <summary>
    /// Represents a sever license.
    /// </summary>
    public class License : MilaRoObjectBase, IHintLoadable
    {
        private bool myValid;
        private int myVersion;
        private string myOwner;
        private string myId;
        private DateTime myDate;
        private DateTime myExpiration;
        private PluginInfo[] myPlugins;

        /// <summary>
        /// Returns true if the license is valid.
        /// </summary>
        public bool Valid
        {
            get { return myValid; }
        }

        /// <summary>
        /// Returns license version.
        /// </summary>
        public int Version
        {
            get { return myVersion; }
        }

        /// <summary>
        /// Returns the owner of the license.
        /// </summary>
        public string Owner
        {
            get { return myOwner; }
        }

        /// <summary>
        /// Returns the license id associated with the license.
        /// </summary>
        public string Id
        {
            get { return myId; }
        }

        /// <summary>
        /// Returns the date the license was issued.
        /// </summary>
        public DateTime Date
        {
            get { return myDate; }
        }

        /// <summary>
        /// Returns the license expiration date.
        /// </summary>
        public DateTime Expiration
        {
            get { return myExpiration; }
        }

        /// <summary>
        /// Returns an array of information about the plugins licensed for use.
        /// </summary>
        public PluginInfo[] Plugins
        {
            get { return myPlugins; }
        }

        /// <summary>
        /// Loads a license from a data object.  Data must be HEX encoded!
        /// </summary>
        /// <param name="data">Hex encoded data object.</param>
        public void Import(string data)
        {
            // The data is passed on unchanged as the request payload. It goes straight to
            // ServerRequest, with no reply handler, so nothing in this object is updated
            // afterwards.
            ServerRequestArgs e = new ServerRequestArgs(null, "license import", data);
            ServerRequest(this, e);
        }

        /// <summary>
        /// Refresh license info.
        /// </summary>
        public void Refresh()
        {
            try
            {
                SendServerRequest("license show",
                    delegate(object sender, ServerRequestArgs e)
                    {
                        (this as IHintLoadable).LoadFromCachedXml(e.Response.Document.DocumentElement);
                    });
            }
            catch (MilaRoException ex)
            {
                // Return code 2 is treated as "no license": the fields are reset to empty values
                // and no exception is raised. The plugin list is not reset. Any other error is
                // rethrown.
                if (ex.Response.Header.ReturnCode == 2)
                {
                    myValid = false;
                    myOwner = null;
                    myDate = DateTime.MinValue;
                    myExpiration = DateTime.MinValue;
                    myVersion = 0;
                    myId = null;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// See IHintLoadable.LoadFromCachedXml
        /// </summary>
        /// <param name="element">Object element.</param>
        void IHintLoadable.LoadFromCachedXml(XmlElement element)
        {
            // A null element leaves every field unchanged.
            if (element == null)
                return;

            string date = "";
            string expiration = "";

            // The entity is valid!
            if (element.Attributes["valid"] != null)
                myValid = element.Attributes["valid"].Value == "1";


            if (element["version"] != null)
                if (!Int32.TryParse(element["version"].InnerText, out myVersion))
                    myVersion = 1;

            if (element["owner"] != null)
                myOwner = element["owner"].InnerText;

            if (element["id"] != null)
                myId = element["id"].InnerText;

            if (element["date"] != null)
                date = element["date"].InnerText;

            if (element["dateexpire"] != null)
                expiration = element["dateexpire"].InnerText;

            if (element["plugins"] != null)
            {
                int nc = element["plugins"].ChildNodes.Count;

                // The array is rebuilt at full size from the current reply, replacing any earlier
                // list.
                myPlugins = new PluginInfo[nc];

                for (int i = 0; i < nc; i++)
                {
                    int counter = 0;

                    // Each child of <plugins> must have both "counter" and "name" attributes. A
                    // counter that is not numeric becomes 0 seats.
                    if (!Int32.TryParse(element["plugins"].ChildNodes[i].Attributes["counter"].Value, out counter))
                        counter = 0;

                    string name = element["plugins"].ChildNodes[i].Attributes["name"].Value;

                    myPlugins[i] = new PluginInfo(name, counter);
                }
            }

            int J2kDate;

            // Dates arrive as whole seconds since 1970-01-01 and are converted to local time. For
            // example, 86400 is 2 January 1970 00:00 UTC. A value of 0 maps to DateTime.MinValue.
            // A missing or non-numeric value keeps the previous date.
            if (date != null && date != "" && Int32.TryParse(date, out J2kDate))
            {
                if (J2kDate != 0)
                    myDate = (new DateTime(1970, 1, 1)).AddSeconds(J2kDate).ToLocalTime();
                else
                    myDate = DateTime.MinValue;
            }

            int J2kExpiration;

            // The expiration date follows the same rule as the issue date: 0 maps to
            // DateTime.MinValue, and text that cannot be parsed leaves the field unchanged.
            if (expiration != null && expiration != "" && Int32.TryParse(expiration, out J2kExpiration))
            {
                if (J2kExpiration != 0)
                    myExpiration = (new DateTime(1970, 1, 1)).AddSeconds(J2kExpiration).ToLocalTime();
                else
                    myExpiration = DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// Represents the names and seats of licensed plugins.
    /// </summary>
    public class PluginInfo
    {
        /// <summary>
        /// Seats holds the "counter" value from the license reply.
        /// </summary>
        private string myName;
        private int mySeats;

        /// <summary>
        /// Initializes the plugin name and seats.
        /// </summary>
        /// <param name="name">Plugin name.</param>
        /// <param name="seats">Number of seats licensed.</param>
        internal PluginInfo(string name, int seats)
        {
            myName = name;
            mySeats = seats;
        }

        /// <summary>
        /// Returns the plugin name.
        /// </summary>
        public string Name  { get { return myName; } }

        /// <summary>
        /// Returns the number of seats.
        /// </summary>
        public int Seats { get { return mySeats; } }
    }
}

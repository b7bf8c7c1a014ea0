using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MilaRo
{
    /// <summary>
    /// Represents a server-side Plugin.
    /// </summary>
    public class Plugin : MilaRoObjectBase
    {
        /// <summary>
        /// Set to true only after a successful load or reload on the server, or through SetActive;
        /// a successful unload sets it back to false.
        /// </summary>
        private bool myInUse;
        private IPlugin myInterface;
        private bool myTasklet;
        private string myVersion;
        private string myAuthor;
        private string myPatchVersion;

        /// <summary>
        /// Initializes the members of the Plugin class to their default state.
        /// </summary>
        public Plugin()
        {
            myInUse = false;
            myInterface = null;
        }

        /// <summary>
        /// Initializes the Plugin class with the Plugin name.
        /// </summary>
        /// <param name="name">Name of Plugin.</param>
        public Plugin(string name)
            : this()
        {
            this.myName = name;
        }

        // No public set for inUse, must be set by plugin class
        /// <summary>
        /// Returns true of the plugin in use, false otherwise.  Set by the PluginHandler class.
        /// </summary>
        public bool InUse
        {
            get { return myInUse; }
            internal set { myInUse = value; }
        }

        /// <summary>
        /// Returns the plugin interface for the plugin.
        /// </summary>
        public IPlugin Interface
        {
            get
            {
                // The interface is resolved lazily and only while the plugin is in use. A plugin
                // that is not in use always returns null here. Once an interface is found it is
                // cached until UnloadInterface clears it.
                if (myInterface == null && myInUse)
                    myInterface = this.FindPluginInterface(this.myName);

                return myInterface;
            }
        }

        /// <summary>
        /// Returns true if the plugin is a tasklet.
        /// </summary>
        public bool Tasklet
        {
            get { return myTasklet; }
        }

        /// <summary>
        /// Returns the plugin version number.
        /// </summary>
        public string Version
        {
            get { return myVersion; }
        }

        /// <summary>
        /// Returns the patch version number.
        /// </summary>
        public string PatchVersion
        {
            get { return myPatchVersion; }
        }

        /// <summary>
        /// Returns the plugin author info.
        /// </summary>
        public string Author
        {
            get { return myAuthor; }
        }

        /// <summary>
        /// See MilaRoObjectBase.GetInstance()
        /// </summary>
        /// <param name="name">Name of the object.</param>
        protected internal override void GetInstance(string name)
        {
            // The reply can list several plugins, so the element is picked out by its name
            // attribute. Without a reply, or without that plugin in it, nothing is loaded.
            SendServerRequest(string.Format("plugin search {0}", name),
                delegate(object sender, ServerRequestArgs e)
                {
                    XmlElement element = (e.Response == null || e.Response.Element == null) ? null :
                        (XmlElement)e.Response.Element.SelectSingleNode("plugin[@name='" + name + "']");
                    if (element != null)
                        this.LoadAttributes(element);
                });
        }

        /// <summary>
        /// See MilaRoObjectBase.LoadAttributes()
        /// </summary>
        /// <param name="element">Element of the entity.</param>
        protected override void LoadAttributes(XmlElement element)
        {
            base.LoadAttributes(element);
            // The name is taken from the server reply, so it replaces any name given to the
            // constructor.
            this.myName = element.Attributes["name"].Value;

            if (element["description"] != null)
                base.myDescription = element["description"].InnerText;

            if (element.Attributes["tasklet"] != null)
            {
                // Any value other than "0" counts as a tasklet. When the attribute is absent, the
                // previous value is kept.
                if (element.Attributes["tasklet"].Value != "0")
                    myTasklet = true;
                else
                    myTasklet = false;
            }

            if (element.Attributes["version"] != null)
                myVersion = element.Attributes["version"].Value;

            if (element.Attributes["patch"] != null)
                myPatchVersion = element.Attributes["patch"].Value;

            if (element["author"] != null)
                myAuthor = element["author"].InnerText;
        }

        /// <summary>
        /// Loads the plugin into the server runtime.
        /// </summary>
        public void Load()
        {
            SendServerRequest(string.Format("plugin load {0}", this.Name),
                delegate(object sender, ServerRequestArgs e)
                {
                    // The in-use flag only changes when a response arrived and its return code is
                    // 0. A failed request leaves the flag as it was.
                    if (e.Response != null)
                        if (e.Response.Header.ReturnCode == 0)
                            this.myInUse = true;
                });
        }

        /// <summary>
        /// Unload the plugin from the server runtime.
        /// </summary>
        public void Unload()
        {
            SendServerRequest(string.Format("plugin unload {0}", this.Name),
                delegate(object sender, ServerRequestArgs e)
                {
                    // Unloading does not release a cached Interface. UnloadInterface does that.
                    if (e.Response != null)
                        if (e.Response.Header.ReturnCode == 0)
                            this.myInUse = false;
                });
        }

        /// <summary>
        /// Reload the plugin.
        /// </summary>
        public void Reload()
        {
            SendServerRequest(string.Format("plugin reload {0}", this.Name),
                delegate(object sender, ServerRequestArgs e)
                {
                    // A reload that succeeds counts as loaded, the same as Load.
                    if (e.Response != null)
                        if (e.Response.Header.ReturnCode == 0)
                            this.myInUse = true;
                });

        }

        /// <summary>
        /// Set the plugin to "Inuse".  For local use only.  A plugin will be set to "inuse" automatically when used.
        /// </summary>
        internal void SetActive()
        {
            myInUse = true;
            // Unlike the Interface getter, this looks the interface up again every time and
            // replaces any cached one.
            myInterface = FindPluginInterface(this.myName);
        }

        // .NET Framework plugin support
        /// <summary>
        /// Attempt to find the plugin interface for the plugin.
        /// </summary>
        /// <param name="name">Name of the plugin.</param>
        /// <returns>Returns the IPlugin interface for the plugin, if it exists.</returns>
        private IPlugin FindPluginInterface(string name)
        {
            // Search order: assemblies already loaded in the current domain come first. Only if
            // none of them matches is "<name>.dll" tried from the application base directory.
            // Returns null when neither holds a match.
            IPlugin found = null;

            // In the current domain?
            foreach (Assembly loaded in System.Threading.Thread.GetDomain().GetAssemblies())
            {
                found = Find(loaded, name);
                if (found != null)
                    return found;
            }

            // Try the current path
            string path = AppDomain.CurrentDomain.BaseDirectory + name + ".dll";

            if (File.Exists(path))
            {
                try
                {
                    // A load or search failure here is swallowed, and the method then returns null
                    // as if no plugin were found.
                    Assembly assembly = Assembly.LoadFile(path);
                    if (assembly != null)
                    {
                        found = Find(assembly, name);
                        if (found != null)
                            return found;
                    }
                }
                catch 
                { 
                }
            }

            return null;
        }

        /// <summary>
        /// Search the assembly for the plugin class.
        /// </summary>
        /// <param name="assembly">Assembly to search.</param>
        /// <param name="name">Name of the plugin.</param>
        /// <returns>Returns the IPlugin interface for the plugin, if it exists.</returns>
        private IPlugin Find(Assembly assembly, string name)
        {
            // A type matches only if it implements IPlugin, is not IPlugin itself, and carries a
            // PluginAttribute whose Name equals the plugin name exactly. The first match wins.
            foreach (Type t in assembly.GetTypes())
            {
                if (typeof(IPlugin).IsAssignableFrom(t) && t != typeof(IPlugin))
                {
                    foreach (Attribute attr in t.GetCustomAttributes(false))
                    {
                        if (attr is PluginAttribute)
                        {
                            if ((attr as PluginAttribute).Name == name)
                            {
                                // The matching type needs a public parameterless constructor,
                                // since it is created through Type.EmptyTypes.
                                IPlugin instance = t.GetConstructor(Type.EmptyTypes).Invoke(null) as IPlugin;
                                
                                // The new instance is given this object's request handler, so it
                                // sends its server requests through the same path as the Plugin.
                                instance.AttachServerRequestHandler(this.ServerRequest);

                                return instance;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resource cleanup.
        /// </summary>
        public override void Cleanup()
        {
            // The interface is released before the base cleanup runs.
            UnloadInterface();

            base.Cleanup();
        }

        /// <summary>
        /// Unload the plugin interface, resource cleanup.
        /// </summary>
        internal void UnloadInterface()
        {
            if (myInterface != null)
            {
                // The interface cleans up first, then all three handlers are detached. The cached
                // reference is cleared even when there was no interface.
                myInterface.Cleanup();
                myInterface.DetachServerRequestHandler();
                myInterface.DetachWatchRegisterHandler();
                myInterface.DetachWatchUnregisterHandler();
            }

            myInterface = null;
        }
    }
}

using System.Xml;

namespace MilaRo
{
    /// <summary>
    /// This interface is internal, so plugins outside this assembly cannot implement it.
    /// </summary>
    interface IHintLoadable
    {
        void LoadFromCachedXml(XmlElement element);
    }

    /** This interface defines the API Access for plugins */
    public interface IPlugin
    {
        /** Attaches a ServerRequestHandler for processing server request events. */
        void AttachServerRequestHandler(ServerRequestHandler handler);

        /** Detaches a ServerRequestHandler from processing incoming server requests. */
        void DetachServerRequestHandler();

        /** Attaches a WatchRegisterHandler for processing server watch registrations. */
        void AttachWatchRegisterHandler(WatchRegisterHandler handler);

        /** Attaches a WatchUnregisterHandler for processing server watch unregistrations. */
        void AttachWatchUnregisterHandler(WatchUnregisterHandler handler);

        /** Detaches a WatchRegisterHandler for processing server watch registrations. */
        void DetachWatchRegisterHandler();

        /** Detaches a WatchUnregisterHandler for processing server watch unregistrations. */
        void DetachWatchUnregisterHandler();

        /** Creates the data structure specific to the plugin's requirements.
         * @param thread Associated Thread number.
         * @return Data structure for this specific plugin.
         */
        IPluginData CreatePluginData(int thread);

        /** Stops all background tasks and unloads any memory used by plugin.
         * Used for soft-resetting anything that has no way of easily closing,
         * like background listeners and memory allocations.
         */
        void Cleanup();
    }

    /** A Plugin's internal data structure. */
    public interface IPluginData
    {
        /** @return Returns the plugin name associated with this internal structure. */
        string PluginName { get; }

        /** @return Returns the thread number associated with this structure. */
        int Thread { get; }

        /** Sets a plugin's data element. */
        void LoadData(XmlElement data);
    }
}

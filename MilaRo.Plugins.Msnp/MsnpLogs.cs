namespace MilaRo.Plugins.Msnp
{
    /// <summary>
    /// Hands the log and SNMP events of the msnp plugin to the program through LogReceived.
    /// </summary>
    public class MsnpLogs : MilaRoObjectBase
    {
        public event WatchEventHandler LogReceived;

        internal void DispatchWatchEvent(WatchEventArgs e) {
            WatchEventHandler handler = this.LogReceived;
            if (handler != null) {
                handler(this, e);
            }
        }
    }
}

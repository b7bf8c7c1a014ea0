namespace MilaRo.Plugins.Msnp
{
    /// <summary>
    /// The statistical counters of the msnp plugin, read as "msnp: list msnp:stats* ...".
    /// </summary>
    public class MsnpStatistics : Statistics
    {
        internal MsnpStatistics()
            : base() {
        }

        protected override string PluginNamespace {
            get { return "msnp"; }
        }
    }
}

namespace MilaRo.Plugins.Msnp
{
    /// <summary>
    /// The server variables of the msnp plugin, named "msnp:" plus the variable name.
    /// </summary>
    public sealed class MsnpVariableList : VariableAccessBase
    {
        protected override string VariableNamespace {
            get { return "msnp"; }
        }
    }
}

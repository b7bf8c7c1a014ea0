/*
 * Declares a read-only accessor for an object's collection of relations.
 */
namespace MilaRo.Plugins.Msnp
{
    public interface IRelationContainer
    {
        MsnpRelationCollection Relations
        {
            get;
        }
    }
}

/*
 * Declares the hook through which plugin objects rebuild their state from a cached XML element.
 */
namespace MilaRo.Plugins.Msnp
{
    interface IHintLoadable
    {
        void LoadFromCachedXml(System.Xml.XmlElement element);
    }

}

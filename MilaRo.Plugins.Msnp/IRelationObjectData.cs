namespace MilaRo.Plugins.Msnp
{
    /// <summary>
    /// The data of one relation entry, built from the entry's cached XML by
    /// MsnpRelationObject.CreateDataInstance. Its text form is what the server is sent.
    /// </summary>
    public interface IRelationObjectData
    {
    }
}

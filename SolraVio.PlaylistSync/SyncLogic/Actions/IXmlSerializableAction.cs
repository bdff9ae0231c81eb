/*
 * Lets an action load and save its state in an XmlElement and report a name.
 */
using System.Xml;

namespace SolraVio.PlaylistSync.SyncLogic.Actions
{
    interface IXmlSerializableAction
    {
        void Load(XmlElement element);
        void Save(XmlElement element);

        string Name { get; }
    }
}

/*
 * Declares The Metafile's Component Records, Serialized As XML Attributes, And A Collection Of
 * Them Keyed By GUID That Also Carries A List Of GUIDs To Remove.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace UptodataHeaderSpace
{
    public class UptodataHeader
    {
        public const string MetafileName = "Uptodata.xml";
    }

    public enum ComponentStatusEnum { IsUnselected }

    public class UptodataComponent
    {
        [XmlAttribute] public string GUID, Name, SoftwareID, Version, FileName;
        [XmlAttribute] public double CompressedSize;   //Kilobytes
        [XmlAttribute] public bool IsRemove, IsSilentInstall;
    }

    //A Metafile Is This Container Written By XmlSerializer
    public class UptodataComponentContainer : KeyedCollection<string, UptodataComponent>
    {
        public List<string> RemoveComponents = new List<string>();

        public double CompressedSize { get { return this.Sum(Component => Component.CompressedSize); } }

        /// <summary>
        /// Keys By GUID, So Contains, The Indexer And Remove All Take A GUID, And Adding A Second
        /// Component With The Same GUID Throws.
        /// </summary>
        protected override string GetKeyForItem(UptodataComponent Component)
        {
            return Component.GUID;
        }
    }
}

// Stand-in for MSXML2, the Windows XML parser (COM): a small working replacement over System.Xml.
// Loading a file that can't be read or parsed throws, and the nodes it returns are also the
// licence service's ServiceAPILib.IXMLDOMNode.
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMDocument
    {
        bool resolveExternals { get; set; }
        object firstChild { get; }
        bool load(string path);
    }

    public class DOMDocumentClass : IXMLDOMDocument
    {
        private XmlDocument document;

        public bool resolveExternals { get; set; }

        public object firstChild => document?.FirstChild == null ? null : new DOMNode(document.FirstChild);

        public bool load(string path)
        {
            XmlDocument loaded = new XmlDocument();
            // External entities and DTDs are fetched only when resolveExternals is set.
            loaded.XmlResolver = resolveExternals ? new XmlUrlResolver() : null;
            loaded.Load(path);
            document = loaded;
            return true;
        }
    }

    public class DOMNode : ServiceAPILib.IXMLDOMNode
    {
        internal readonly XmlNode node;

        internal DOMNode(XmlNode node)
        {
            this.node = node;
        }
    }
}

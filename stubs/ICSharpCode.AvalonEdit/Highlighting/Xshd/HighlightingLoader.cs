// Stand-in for the ICSharpCode.AvalonEdit text editor library: reader of .xshd highlighting files.
using System.Xml;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        /// <summary>
        /// Reads a SyntaxDefinition document and returns a definition under its name. Its colours
        /// and rules are not kept, since nothing is coloured, so the resolver (for rules taken
        /// from other definitions) is not needed.
        /// </summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(reader);
            XmlElement root = doc.DocumentElement;
            if (root.LocalName != "SyntaxDefinition")
                throw new XmlException("Expected a SyntaxDefinition element, found " + root.LocalName + ".");
            return new XshdDefinition(root.GetAttribute("name"));
        }

        private class XshdDefinition : IHighlightingDefinition
        {
            public XshdDefinition(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }
    }
}

// Stand-in for the ICSharpCode.AvalonEdit text editor library: registry of highlighting definitions.
using System.Collections.Generic;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>A highlighting definition, as read from an .xshd file.</summary>
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    /// <summary>Finds the definitions that an .xshd file refers to by name.</summary>
    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition GetDefinition(string name);
    }

    public class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        private readonly Dictionary<string, IHighlightingDefinition> _definitions = new Dictionary<string, IHighlightingDefinition>();

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        /// <summary>Registers (or replaces) a definition under a name; the extensions are not looked up.</summary>
        public void RegisterHighlighting(string name, string[] extensions, IHighlightingDefinition highlighting)
        {
            _definitions[name] = highlighting;
        }

        /// <summary>The definition registered under the name, or null.</summary>
        public IHighlightingDefinition GetDefinition(string name)
        {
            IHighlightingDefinition definition;
            _definitions.TryGetValue(name, out definition);
            return definition;
        }
    }
}

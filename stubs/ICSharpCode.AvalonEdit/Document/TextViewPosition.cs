// Stand-in for the ICSharpCode.AvalonEdit text editor library: a caret position.
namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>A position in the editor's text, as a character offset.</summary>
    public struct TextViewPosition
    {
        internal TextViewPosition(int offset)
        {
            Offset = offset;
        }

        internal int Offset { get; }
    }
}

// Stand-in for the ICSharpCode.AvalonEdit text editor library: the editing area of a TextEditor.
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea
    {
        internal TextArea(TextEditor editor)
        {
            TextView = new TextView(editor);
            Caret = new Caret(editor);
        }

        public TextView TextView { get; }

        public Caret Caret { get; }

        /// <summary>Raised after text typed by the user has been inserted.</summary>
        public event TextCompositionEventHandler TextEntered;

        internal void OnTextEntered(TextCompositionEventArgs e)
        {
            TextEntered?.Invoke(this, e);
        }
    }

    public class Caret
    {
        private readonly TextEditor _editor;

        internal Caret(TextEditor editor)
        {
            _editor = editor;
        }

        public TextViewPosition Position
        {
            get { return new TextViewPosition(_editor.CaretIndex); }
        }
    }
}

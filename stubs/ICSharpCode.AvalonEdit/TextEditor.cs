// Stand-in for the ICSharpCode.AvalonEdit text editor library: a TextBox-based editor with the
// members NorriNix calls. Syntax colouring and the line-number margin are not drawn.
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    /// <summary>
    /// Multi-line plain text editor. Text, SelectedText (set replaces the selection),
    /// SelectionStart/Length, Select, ScrollToLine (0-based line index), Focus, KeyDown and the
    /// Copy/Cut/Paste/Undo/Redo commands are the TextBox's own.
    /// </summary>
    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // The selection stays shown while the Find dialog has the focus.
            IsInactiveSelectionHighlightEnabled = true;
            TextArea = new TextArea(this);
            // Handled events too: the TextBox has already inserted the text when these run.
            AddHandler(TextCompositionManager.TextInputEvent, new TextCompositionEventHandler(OnTextEntered), true);
            AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(OnSpaceEntered), true);
        }

        /// <summary>Kept for the markup; no line-number margin is drawn.</summary>
        public bool ShowLineNumbers { get; set; }

        /// <summary>Kept for the callers; the text is not coloured.</summary>
        public IHighlightingDefinition SyntaxHighlighting { get; set; }

        public TextArea TextArea { get; }

        public int CaretOffset
        {
            get { return CaretIndex; }
            set { CaretIndex = value; }
        }

        private void OnTextEntered(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0)
                TextArea.OnTextEntered(e);
        }

        // The TextBox may type a space from its KeyDown, with no TextInput event after it: a space
        // key that the TextBox has handled is reported here, one left unhandled comes as TextInput.
        private void OnSpaceEntered(object sender, KeyEventArgs e)
        {
            if (e.Handled && e.Key == Key.Space && (e.KeyboardDevice.Modifiers & ~ModifierKeys.Shift) == ModifierKeys.None)
                TextArea.OnTextEntered(new TextCompositionEventArgs(e.KeyboardDevice, new TextComposition(InputManager.Current, this, " ")));
        }
    }
}

// Stand-in for the ICSharpCode.AvalonEdit text editor library: positions of the text on screen.
using System.Windows;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering
{
    public enum VisualYPosition
    {
        LineTop,
        LineBottom
    }

    public class TextView
    {
        private readonly TextEditor _editor;

        internal TextView(TextEditor editor)
        {
            _editor = editor;
        }

        /// <summary>How far the text is scrolled.</summary>
        public Vector ScrollOffset
        {
            get { return new Vector(_editor.HorizontalOffset, _editor.VerticalOffset); }
        }

        /// <summary>
        /// Point of a position in the whole (unscrolled) text; less ScrollOffset it is relative to
        /// the editor.
        /// </summary>
        public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPosition)
        {
            Rect r = _editor.GetRectFromCharacterIndex(position.Offset);
            double y = yPosition == VisualYPosition.LineBottom ? r.Bottom : r.Top;
            return new Point(r.Left, y) + ScrollOffset;
        }
    }
}

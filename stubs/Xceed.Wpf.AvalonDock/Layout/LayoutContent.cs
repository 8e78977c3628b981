// Stand-in for the Xceed.Wpf.AvalonDock library (see README): own code written from the program's calls.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// One tab of a pane. Every property notifies, so the tab follows values set after the
    /// content was added to its pane.
    /// </summary>
    public abstract class LayoutContent : ILayoutElement, INotifyPropertyChanged
    {
        private string title;
        private ImageSource iconSource;
        private string contentId;
        private object content;
        private bool isSelected;
        private bool isActive;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get { return title; }
            set { Set(ref title, value); }
        }

        public ImageSource IconSource
        {
            get { return iconSource; }
            set { Set(ref iconSource, value); }
        }

        public string ContentId
        {
            get { return contentId; }
            set { Set(ref contentId, value); }
        }

        public object Content
        {
            get { return content; }
            set { Set(ref content, value); }
        }

        /// <summary>
        /// True while this is the selected tab of its pane; setting it selects the tab.
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set { Set(ref isSelected, value); }
        }

        /// <summary>
        /// Setting it to true brings the tab to the front.
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set
            {
                Set(ref isActive, value);
                if (value)
                {
                    IsSelected = true;
                }
            }
        }

        IEnumerable<ILayoutElement> ILayoutElement.ChildElements
        {
            get { return new ILayoutElement[0]; }
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    public class LayoutDocument : LayoutContent
    {
    }

    public class LayoutAnchorable : LayoutContent
    {
        /// <summary>
        /// Brings the panel to the front of its pane.
        /// </summary>
        public void Show()
        {
            IsSelected = true;
        }
    }
}

/*
 * Wraps a WPF TreeViewItem and copies its header parts into plain fields: the text, an icon image
 * and a supplementary label, all read from the children of a StackPanel header. The parent getters
 * walk up the visual tree through FindParentOfType. The K variants wrap the ancestor they find in
 * a new K_TreeViewItem, which reads that item's header the same way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorriNix
{
    class K_TreeViewItem
    {
        string _tag;
        string _headerText;
        string _headerInfoComplementaire;
        Image _headerIcone;
        TreeViewItem _tVItem;

        public K_TreeViewItem(TreeViewItem t)
        {
            // A null item leaves every field null, which is what GetKParent returns when no
            // ancestor TreeViewItem is found.
            if (t == null) { return; }
            _tVItem = t;
            _tag = t.Tag.ToString();
            try
            {
                // The header's ToString is kept as a fallback: if the header is not a StackPanel,
                // the cast throws, the catch swallows it and this text remains.
                _headerText = t.Header.ToString();
                foreach (var item in ((StackPanel)t.Header).Children)
                {
                    // Each matching child overwrites its field, so with several TextBlocks the
                    // last one's text is kept.
                    if (item is TextBlock) { _headerText = ((TextBlock)item).Text; }
                    if (item is Image) { _headerIcone = (Image)item; }
                    if (item is Label) { _headerInfoComplementaire = ((Label)item).Content.ToString(); }
                }
            }
            catch (Exception) { }
        }

        public string HeaderText
        {
            get { return _headerText; }
            set { _headerText = value; }
        }
        
        public Image HeaderIcone
        {
            get { return _headerIcone; }
            set { _headerIcone = value; }
        }
        
        public string Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public TreeViewItem TVItem
        {
            get { return _tVItem; }
            set { _tVItem = value; }
        }

        public string HeaderInfoComplementaire { get => _headerInfoComplementaire; set => _headerInfoComplementaire = value; }

        /// <summary>
        /// Recupere le TreeViewItem parent du treeViewItem souhaité
        /// </summary>
        public TreeViewItem GetParent() { return FindParentOfType<TreeViewItem>(_tVItem); }

        /// <summary>
        /// Recupere le kTreeViewItem parent du treeViewItem souhaité
        /// </summary>
        public K_TreeViewItem GetKParent() { return new K_TreeViewItem(FindParentOfType<TreeViewItem>(_tVItem)); }

        /// <summary>
        /// Recupere le treeViewItem grand-parent du treeViewItem souhaité
        /// </summary>
        public TreeViewItem GetGrandParent() { return FindParentOfType<TreeViewItem>(FindParentOfType<TreeViewItem>(_tVItem)); }

        /// <summary>
        /// Recupere le kTreeViewItem grand-parent du treeViewItem souhaité
        /// </summary>
        public K_TreeViewItem GetKGrandParent() { return new K_TreeViewItem(FindParentOfType<TreeViewItem>(FindParentOfType<TreeViewItem>(_tVItem))); }

        /// <summary>
        /// Recupere un parent d'un type donné suivant un item.
        /// </summary>
        T FindParentOfType<T>(DependencyObject item) where T : DependencyObject
        {
            if (item == null) { return null; }
            var parentItem = VisualTreeHelper.GetParent(item);
            // The loop climbs once more before its first type check, so the direct visual parent
            // is never compared with T. It stops at the first ancestor whose exact type is T,
            // since a subclass fails the GetType test, or at the root, giving null.
            do
            {
                if (parentItem == null) { return null; }
                parentItem = VisualTreeHelper.GetParent(parentItem);
            }
            while (parentItem != null && parentItem.GetType() != typeof(T));
            return parentItem as T;
        }
    }
}

// Stand-in for the docking library's layout model: the tree of panels, panes and contents that DockingManager shows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>A node of the layout tree. Any change under a LayoutRoot makes its DockingManager rebuild the view.</summary>
    public abstract class LayoutElement
    {
        private double weight = 1;

        internal LayoutGroup Parent { get; set; }

        /// <summary>The grid column or row that shows this element in the current view, if any.</summary>
        internal DefinitionBase Definition { get; set; }

        /// <summary>Star share of the element in its split group; follows the user's splitter drags.</summary>
        internal double Weight
        {
            get
            {
                return (this.Definition as ColumnDefinition)?.Width.Value
                    ?? (this.Definition as RowDefinition)?.Height.Value
                    ?? this.weight;
            }

            set { this.weight = value; this.Definition = null; }
        }

        internal LayoutRoot Root
        {
            get { return this.Parent != null ? this.Parent.Root : this as LayoutRoot; }
        }

        internal void Notify()
        {
            this.Root?.RaiseUpdated();
        }
    }

    /// <summary>An element holding others; an element added here leaves its old parent.</summary>
    [ContentProperty("Children")]
    public abstract class LayoutGroup : LayoutElement
    {
        protected LayoutGroup()
        {
            this.Children = new ElementCollection(this);
        }

        public Collection<LayoutElement> Children { get; }

        internal IEnumerable<LayoutElement> Descendants()
        {
            return this.Children.SelectMany(
                c => new[] { c }.Concat((c as LayoutGroup)?.Descendants() ?? Enumerable.Empty<LayoutElement>()));
        }

        private sealed class ElementCollection : Collection<LayoutElement>
        {
            private readonly LayoutGroup owner;

            public ElementCollection(LayoutGroup owner)
            {
                this.owner = owner;
            }

            protected override void InsertItem(int index, LayoutElement item)
            {
                item.Parent?.Children.Remove(item);
                base.InsertItem(Math.Min(index, this.Count), item);
                item.Parent = this.owner;
                this.owner.Notify();
            }

            protected override void SetItem(int index, LayoutElement item)
            {
                this.RemoveItem(index);
                this.InsertItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].Parent = null;
                base.RemoveItem(index);
                this.owner.Notify();
            }

            protected override void ClearItems()
            {
                foreach (LayoutElement item in this)
                {
                    item.Parent = null;
                }

                base.ClearItems();
                this.owner.Notify();
            }
        }
    }

    /// <summary>A group whose children are shown side by side (Horizontal) or stacked (Vertical), with splitters.</summary>
    public abstract class LayoutSplitGroup : LayoutGroup
    {
        private Orientation orientation;

        public Orientation Orientation
        {
            get { return this.orientation; }
            set { this.orientation = value; this.Notify(); }
        }
    }

    /// <summary>A group shown as a tab control with one tab per shown content.</summary>
    public abstract class LayoutPane : LayoutGroup
    {
        /// <summary>The content whose tab is selected (none: the first tab).</summary>
        internal LayoutContent Selected { get; set; }
    }

    /// <summary>The top of the layout tree; holds one LayoutPanel.</summary>
    public class LayoutRoot : LayoutGroup
    {
        internal event EventHandler Updated;

        internal LayoutContent Active { get; set; }

        internal void RaiseUpdated()
        {
            this.Updated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class LayoutPanel : LayoutSplitGroup
    {
    }

    public class LayoutDocumentPaneGroup : LayoutSplitGroup
    {
    }

    public class LayoutAnchorablePaneGroup : LayoutSplitGroup
    {
    }

    public class LayoutDocumentPane : LayoutPane
    {
    }

    public class LayoutAnchorablePane : LayoutPane
    {
    }

    /// <summary>What a tab shows: a title and a content (a UIElement, or any object shown as text).</summary>
    [ContentProperty("Content")]
    public abstract class LayoutContent : LayoutElement
    {
        private string title;
        private object content;
        private bool canClose = true;

        public string Title
        {
            get { return this.title; }
            set { this.title = value; this.Notify(); }
        }

        /// <summary>Key by which XmlLayoutSerializer puts the content back.</summary>
        public string ContentId { get; set; }

        public object Content
        {
            get { return this.content; }
            set { this.content = value; this.Notify(); }
        }

        /// <summary>Whether Close works. Documents have no Close, so for them it is only recorded.</summary>
        public bool CanClose
        {
            get { return this.canClose; }
            set { this.canClose = value; this.Notify(); }
        }

        /// <summary>Whether this is the layout's active content; setting true selects its tab.</summary>
        public bool IsActive
        {
            get
            {
                return this.Root != null && this.Root.Active == this;
            }

            set
            {
                LayoutRoot root = this.Root;
                if (value && root != null)
                {
                    root.Active = this;
                    this.Select();
                }
                else if (root != null && root.Active == this)
                {
                    root.Active = null;
                }
            }
        }

        /// <summary>Whether the content gets a tab in its pane.</summary>
        internal virtual bool IsShown
        {
            get { return true; }
        }

        /// <summary>Makes this the selected tab of its pane.</summary>
        internal void Select()
        {
            LayoutPane pane = this.Parent as LayoutPane;
            if (pane != null)
            {
                pane.Selected = this;
                this.Notify();
            }
        }
    }

    public class LayoutDocument : LayoutContent
    {
    }
}

// Stand-in for the docking library's anchorable (tool content): show, hide, close, auto-hide and re-add.
using System;
using System.Linq;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A tool content: shown as a tab, hidden (kept in its pane without a tab), auto-hidden (a button on the manager's
    /// side strip) or closed (out of the layout, still known to its DockingManager).
    /// </summary>
    public class LayoutAnchorable : LayoutContent
    {
        private bool canHide = true;
        private LayoutPane previousPane;

        public LayoutAnchorable()
        {
            this.CanClose = false;
        }

        /// <summary>Whether Hide works.</summary>
        public bool CanHide
        {
            get { return this.canHide; }
            set { this.canHide = value; this.Notify(); }
        }

        public bool IsHidden
        {
            get { return this.Parent != null && this.HiddenFlag; }
        }

        /// <summary>In the layout and not hidden (auto-hidden counts as visible).</summary>
        public bool IsVisible
        {
            get { return this.Parent != null && !this.HiddenFlag; }
        }

        internal bool HiddenFlag { get; set; }

        internal bool IsAutoHidden { get; set; }

        internal DockingManager Manager { get; set; }

        internal override bool IsShown
        {
            get { return !this.HiddenFlag && !this.IsAutoHidden; }
        }

        /// <summary>Un-hides the anchorable; a closed one goes back to its last pane, or is added as by AddToLayout.</summary>
        public void Show()
        {
            if (this.Parent != null)
            {
                this.HiddenFlag = false;
                this.Select();
            }
            else if (this.previousPane != null && this.Manager != null && this.previousPane.Root == this.Manager.Layout)
            {
                this.previousPane.Selected = this;
                this.previousPane.Children.Add(this);
            }
            else if (this.Manager != null)
            {
                this.AddToLayout(this.Manager, AnchorableShowStrategy.Most);
            }
        }

        /// <summary>Hides the anchorable unless CanHide is false. There is no Hiding event, so
        /// <paramref name="cancelable"/> changes nothing.</summary>
        public void Hide(bool cancelable)
        {
            if (this.CanHide && this.IsVisible)
            {
                this.IsActive = false;
                this.HiddenFlag = true;
                this.Notify();
            }
        }

        /// <summary>Takes the anchorable out of the layout unless CanClose is false.</summary>
        public void Close()
        {
            if (this.CanClose && this.Parent != null)
            {
                LayoutPane pane = this.Parent as LayoutPane;
                this.IsActive = false;
                this.Detach();
                this.previousPane = pane;
            }
        }

        /// <summary>Collapses a visible anchorable to a button on the side strip, or docks it back in its pane.</summary>
        public void ToggleAutoHide()
        {
            if (this.IsVisible)
            {
                this.IsAutoHidden = !this.IsAutoHidden;
                this.Notify();
            }
        }

        /// <summary>Adds a closed anchorable to the last anchorable pane (Bottom) or the first (a new one if none), selected.
        /// One still in the layout is just shown.</summary>
        public void AddToLayout(DockingManager manager, AnchorableShowStrategy strategy)
        {
            LayoutRoot root = manager.Layout ?? throw new InvalidOperationException("The docking manager has no layout.");
            if (this.Parent != null)
            {
                this.Show();
                return;
            }

            manager.Register(this);
            LayoutAnchorablePane[] panes = root.Descendants().OfType<LayoutAnchorablePane>().ToArray();
            LayoutAnchorablePane pane = (strategy & AnchorableShowStrategy.Bottom) != 0 ? panes.LastOrDefault() : panes.FirstOrDefault();
            if (pane == null)
            {
                pane = new LayoutAnchorablePane();
                (root.Children.OfType<LayoutPanel>().FirstOrDefault() ?? (LayoutGroup)root).Children.Add(pane);
            }

            this.Detach();
            pane.Selected = this;
            root.Active = this;
            pane.Children.Add(this);
        }

        /// <summary>Takes the anchorable out of the layout and forgets its state.</summary>
        internal void Detach()
        {
            this.Parent?.Children.Remove(this);
            this.previousPane = null;
            this.HiddenFlag = false;
            this.IsAutoHidden = false;
        }
    }
}

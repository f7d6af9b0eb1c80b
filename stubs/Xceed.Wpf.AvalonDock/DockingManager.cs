// Stand-in for the docking library's DockingManager: shows a LayoutRoot as split grids of tab controls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Layout;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout.Serialization")]

namespace Xceed.Wpf.AvalonDock
{
    /// <summary>Where AddToLayout puts an anchorable: Bottom means the last anchorable pane, anything else the first.</summary>
    [Flags]
    public enum AnchorableShowStrategy
    {
        Most = 1,
        Bottom = 16
    }

    /// <summary>Shows its Layout (split groups as grids with splitters, panes as tab controls, auto-hidden anchorables
    /// as buttons on a strip at the right), rebuilt on every layout change.</summary>
    [ContentProperty("Layout")]
    public class DockingManager : Control
    {
        private readonly Border host = new Border();
        private readonly List<Border> contentHosts = new List<Border>();
        private LayoutRoot layout;

        static DockingManager()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DockingManager), new FrameworkPropertyMetadata(typeof(DockingManager)));
        }

        public DockingManager()
        {
            this.AddVisualChild(this.host);
            this.AddLogicalChild(this.host);
        }

        /// <summary>
        /// This stub makes Layout a plain CLR property, so it cannot be the target of a binding or
        /// a style setter; in AvalonDock, Layout is a dependency property.
        /// </summary>
        public LayoutRoot Layout
        {
            get { return this.layout; }
            set
            {
                if (this.layout != null)
                {
                    this.layout.Updated -= this.OnLayoutUpdated;
                }

                this.layout = value;
                if (value != null)
                {
                    value.Updated += this.OnLayoutUpdated;
                    value.Descendants().OfType<LayoutAnchorable>().ToList().ForEach(this.Register);
                }

                this.Rebuild();
            }
        }

        /// <summary>Every anchorable that has been in this manager's layout, closed ones included.</summary>
        internal List<LayoutAnchorable> Anchorables { get; } = new List<LayoutAnchorable>();

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override IEnumerator LogicalChildren
        {
            get { return new object[] { this.host }.GetEnumerator(); }
        }

        internal void Register(LayoutAnchorable anchorable)
        {
            anchorable.Manager = this;
            if (!this.Anchorables.Contains(anchorable))
            {
                this.Anchorables.Add(anchorable);
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            return this.host;
        }

        #region View building

        /// <summary>Adds a view in a new column (horizontal) or row of the grid; returns that column or row.</summary>
        private static DefinitionBase AddCell(Grid grid, bool horizontal, UIElement view, GridLength length)
        {
            view.SetValue(horizontal ? Grid.ColumnProperty : Grid.RowProperty, grid.Children.Count);
            grid.Children.Add(view);
            double minimum = length.IsStar ? 20 : 0;
            if (horizontal)
            {
                ColumnDefinition column = new ColumnDefinition { Width = length, MinWidth = minimum };
                grid.ColumnDefinitions.Add(column);
                return column;
            }

            RowDefinition row = new RowDefinition { Height = length, MinHeight = minimum };
            grid.RowDefinitions.Add(row);
            return row;
        }

        private void OnLayoutUpdated(object sender, EventArgs e)
        {
            this.Rebuild();
        }

        /// <summary>Lets the old view go of the contents, then builds a new one.</summary>
        private void Rebuild()
        {
            // This stub puts every auto-hidden anchorable as a button on one strip at the right
            // and has no floating windows or drag-and-drop docking. AvalonDock shows auto-hidden
            // anchorables on the side they belong to and supports both floating and docking by
            // dragging.
            this.contentHosts.ForEach(h => h.Child = null);
            this.contentHosts.Clear();
            DockPanel view = new DockPanel();
            StackPanel strip = new StackPanel();
            DockPanel.SetDock(strip, Dock.Right);
            view.Children.Add(strip);
            if (this.layout != null)
            {
                IEnumerable<LayoutAnchorable> autoHidden = this.layout.Descendants().OfType<LayoutAnchorable>()
                    .Where(a => a.IsAutoHidden && a.IsVisible);
                foreach (LayoutAnchorable anchorable in autoHidden)
                {
                    Button button = new Button { Content = anchorable.Title, LayoutTransform = new RotateTransform(90) };
                    button.Click += (s, e) => anchorable.ToggleAutoHide();
                    strip.Children.Add(button);
                }

                view.Children.Add(this.layout.Children.Select(this.Build).FirstOrDefault(v => v != null) ?? new Grid());
            }

            this.host.Child = view;
        }

        /// <summary>Builds the view of a split group or pane; null when it has nothing to show.</summary>
        private UIElement Build(LayoutElement element)
        {
            LayoutSplitGroup group = element as LayoutSplitGroup;
            if (group == null)
            {
                return element is LayoutPane ? this.BuildPane((LayoutPane)element) : null;
            }

            var parts = group.Children.Select(c => new { Element = c, View = this.Build(c) })
                .Where(p => p.View != null)
                .ToList();
            if (parts.Count < 2)
            {
                return parts.FirstOrDefault()?.View;
            }

            bool horizontal = group.Orientation == Orientation.Horizontal;
            Grid grid = new Grid();
            foreach (var part in parts)
            {
                if (grid.Children.Count > 0)
                {
                    GridSplitter splitter = new GridSplitter { MinWidth = 5, MinHeight = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
                    splitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
                    splitter.ResizeDirection = horizontal ? GridResizeDirection.Columns : GridResizeDirection.Rows;
                    AddCell(grid, horizontal, splitter, GridLength.Auto);
                }

                GridLength length = new GridLength(part.Element.Weight, GridUnitType.Star);
                part.Element.Definition = AddCell(grid, horizontal, part.View, length);
            }

            return grid;
        }

        private UIElement BuildPane(LayoutPane pane)
        {
            TabControl tabs = new TabControl();
            foreach (LayoutContent content in pane.Children.OfType<LayoutContent>().Where(c => c.IsShown))
            {
                // Each content sits in a Border of its own, which lets go of it at once on the next rebuild.
                UIElement view = content.Content as UIElement ?? new ContentPresenter { Content = content.Content };
                Border contentHost = new Border { Child = view };
                this.contentHosts.Add(contentHost);
                TabItem item = new TabItem { Header = content.Title, Content = contentHost, Tag = content };
                tabs.Items.Add(item);
                if (content == pane.Selected)
                {
                    tabs.SelectedItem = item;
                }
            }

            if (tabs.Items.Count == 0)
            {
                return null;
            }

            tabs.SelectedIndex = Math.Max(tabs.SelectedIndex, 0);
            tabs.SelectionChanged += (s, e) =>
            {
                TabItem item = tabs.SelectedItem as TabItem;
                if (e.OriginalSource == tabs && item != null && this.layout != null)
                {
                    pane.Selected = this.layout.Active = (LayoutContent)item.Tag;
                }
            };
            return tabs;
        }

        #endregion
    }
}

// Stand-in for the docking library's layout serializer: saves and restores a DockingManager's layout as plain XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;

namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    /// <summary>
    /// XML with an element per layout type and the attributes Orientation, Size (star share in a split group), Title,
    /// ContentId, IsHidden, IsAutoHidden; anchorables left out are closed. Reading puts the existing contents into new
    /// panels and panes, matched by ContentId (or by Title when there is none).
    /// </summary>
    public class XmlLayoutSerializer
    {
        private static readonly Dictionary<string, Func<LayoutGroup>> Groups = new Dictionary<string, Func<LayoutGroup>>
        {
            { "LayoutPanel", () => new LayoutPanel() },
            { "LayoutDocumentPaneGroup", () => new LayoutDocumentPaneGroup() },
            { "LayoutDocumentPane", () => new LayoutDocumentPane() },
            { "LayoutAnchorablePaneGroup", () => new LayoutAnchorablePaneGroup() },
            { "LayoutAnchorablePane", () => new LayoutAnchorablePane() }
        };

        private readonly DockingManager manager;

        public XmlLayoutSerializer(DockingManager manager)
        {
            this.manager = manager;
        }

        public void Serialize(TextWriter writer)
        {
            // This stub writes an XML format of its own. AvalonDock writes the XmlSerializer form
            // of LayoutRoot, so layout files cannot be exchanged between the two.
            new XDocument(Write(this.GetRoot())).Save(writer);
        }

        /// <summary>Reads a layout from the stream, which is left open.</summary>
        public void Deserialize(Stream stream)
        {
            this.Deserialize(new StreamReader(stream));
        }

        /// <summary>Replaces the layout: anchorables left out are closed, documents left out go to the first document pane.
        /// A bad layout throws InvalidOperationException and changes nothing.</summary>
        public void Deserialize(TextReader reader)
        {
            LayoutRoot root = this.GetRoot();
            List<LayoutDocument> documents = root.Descendants().OfType<LayoutDocument>().ToList();
            List<Placement> placements = new List<Placement>();
            LayoutGroup panel;
            try
            {
                XElement xml = XDocument.Load(reader).Root;
                if (xml.Name != "LayoutRoot" || xml.Elements("LayoutPanel").Count() != 1
                    || xml.Elements().Any(e => e.Name != "LayoutPanel"))
                {
                    throw new InvalidOperationException("The layout root must hold one LayoutPanel.");
                }

                panel = this.Read(xml.Element("LayoutPanel"), documents, placements);
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is OverflowException
                || ex is ArgumentException)
            {
                throw new InvalidOperationException("The layout is not valid: " + ex.Message, ex);
            }

            LayoutDocumentPane documentPane = panel.Descendants().OfType<LayoutDocumentPane>().FirstOrDefault();
            if (documents.Count > 0 && documentPane == null)
            {
                throw new InvalidOperationException("The layout has no document pane.");
            }

            root.Children.Clear();
            this.manager.Anchorables.ForEach(a => a.Detach());
            foreach (Placement placement in placements)
            {
                LayoutAnchorable anchorable = placement.Content as LayoutAnchorable;
                if (anchorable != null)
                {
                    anchorable.HiddenFlag = placement.Hidden;
                    anchorable.IsAutoHidden = placement.AutoHidden;
                }

                placement.Pane.Children.Add(placement.Content);
            }

            documents.Where(d => !placements.Any(p => p.Content == d)).ToList().ForEach(documentPane.Children.Add);
            root.Children.Add(panel);
        }

        private static XElement Write(LayoutElement element)
        {
            LayoutContent content = element as LayoutContent;
            LayoutAnchorable anchorable = element as LayoutAnchorable;
            XElement xml = new XElement(element.GetType().Name);
            xml.SetAttributeValue("Orientation", (element as LayoutSplitGroup)?.Orientation);
            xml.SetAttributeValue("Size", element.Parent is LayoutSplitGroup ? (object)element.Weight : null);
            xml.SetAttributeValue("Title", content?.Title);
            xml.SetAttributeValue("ContentId", content?.ContentId);
            xml.SetAttributeValue("IsHidden", anchorable != null && anchorable.IsHidden ? (object)true : null);
            xml.SetAttributeValue("IsAutoHidden", anchorable != null && anchorable.IsAutoHidden ? (object)true : null);
            xml.Add((element as LayoutGroup)?.Children.Select(Write));
            return xml;
        }

        private LayoutRoot GetRoot()
        {
            return this.manager.Layout ?? throw new InvalidOperationException("The docking manager has no layout.");
        }

        /// <summary>Builds a new, detached group from the XML and notes where the existing contents go.</summary>
        private LayoutGroup Read(XElement xml, List<LayoutDocument> documents, List<Placement> placements)
        {
            Func<LayoutGroup> create;
            double size = (double?)xml.Attribute("Size") ?? 1;
            if (!Groups.TryGetValue(xml.Name.LocalName, out create) || !(size > 0) || double.IsInfinity(size))
            {
                throw new InvalidOperationException("Unexpected element or Size: " + xml.Name + ".");
            }

            LayoutGroup group = create();
            group.Weight = size;
            if (group is LayoutSplitGroup)
            {
                string orientation = (string)xml.Attribute("Orientation") ?? "Horizontal";
                ((LayoutSplitGroup)group).Orientation = (Orientation)Enum.Parse(typeof(Orientation), orientation);
            }

            LayoutPane pane = group as LayoutPane;
            foreach (XElement child in xml.Elements())
            {
                if (pane == null)
                {
                    group.Children.Add(this.Read(child, documents, placements));
                    continue;
                }

                if (child.Name != (pane is LayoutDocumentPane ? "LayoutDocument" : "LayoutAnchorable"))
                {
                    throw new InvalidOperationException("Unexpected " + child.Name + " in " + xml.Name + ".");
                }

                string id = (string)child.Attribute("ContentId");
                string title = (string)child.Attribute("Title");
                IEnumerable<LayoutContent> pool = pane is LayoutDocumentPane
                    ? documents.Cast<LayoutContent>()
                    : this.manager.Anchorables;
                // AvalonDock's serializer matches contents by ContentId only and lets a
                // LayoutSerializationCallback handler supply or skip them. This stub has no such
                // event and falls back to matching by Title when ContentId is missing.
                LayoutContent content = pool.FirstOrDefault(
                    c => (id != null ? c.ContentId == id : c.Title == title) && !placements.Any(p => p.Content == c));
                Placement placement = new Placement { Pane = pane, Content = content };
                placement.Hidden = (bool?)child.Attribute("IsHidden") ?? false;
                placement.AutoHidden = (bool?)child.Attribute("IsAutoHidden") ?? false;
                if (content != null)
                {
                    placements.Add(placement);
                }
            }

            return group;
        }

        /// <summary>An existing content with the new pane and state it gets.</summary>
        private sealed class Placement
        {
            public LayoutPane Pane;
            public LayoutContent Content;
            public bool Hidden;
            public bool AutoHidden;
        }
    }
}

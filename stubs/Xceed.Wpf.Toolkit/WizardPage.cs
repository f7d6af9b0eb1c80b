// Stand-in for the WPF toolkit's WizardPage: one page of a Wizard, with its title, description and navigation flags.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>Kind of page; the stand-in lays out every kind the same way.</summary>
    public enum WizardPageType
    {
        Exterior,
        Interior,
        Blank
    }

    public class WizardPage : ContentControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(WizardPage));

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            "Description", typeof(string), typeof(WizardPage));

        public static readonly DependencyProperty PageTypeProperty = DependencyProperty.Register(
            "PageType", typeof(WizardPageType), typeof(WizardPage), new PropertyMetadata(WizardPageType.Exterior));

        public static readonly DependencyProperty CanSelectNextPageProperty = DependencyProperty.Register(
            "CanSelectNextPage", typeof(bool?), typeof(WizardPage), new PropertyMetadata(true, OnNavigationChanged));

        public static readonly DependencyProperty CanFinishProperty = DependencyProperty.Register(
            "CanFinish", typeof(bool), typeof(WizardPage), new PropertyMetadata(false, OnNavigationChanged));

        public static readonly DependencyProperty NextPageProperty = DependencyProperty.Register(
            "NextPage", typeof(WizardPage), typeof(WizardPage), new PropertyMetadata(null, OnNavigationChanged));

        public string Title
        {
            get { return (string)this.GetValue(TitleProperty); }
            set { this.SetValue(TitleProperty, value); }
        }

        public string Description
        {
            get { return (string)this.GetValue(DescriptionProperty); }
            set { this.SetValue(DescriptionProperty, value); }
        }

        public WizardPageType PageType
        {
            get { return (WizardPageType)this.GetValue(PageTypeProperty); }
            set { this.SetValue(PageTypeProperty, value); }
        }

        /// <summary>While false, the wizard's Next button is disabled on this page.</summary>
        public bool? CanSelectNextPage
        {
            get { return (bool?)this.GetValue(CanSelectNextPageProperty); }
            set { this.SetValue(CanSelectNextPageProperty, value); }
        }

        /// <summary>Shows the wizard's Finish button on this page.</summary>
        public bool CanFinish
        {
            get { return (bool)this.GetValue(CanFinishProperty); }
            set { this.SetValue(CanFinishProperty, value); }
        }

        /// <summary>Page that Next leads to; when null, the following item.</summary>
        public WizardPage NextPage
        {
            get { return (WizardPage)this.GetValue(NextPageProperty); }
            set { this.SetValue(NextPageProperty, value); }
        }

        /// <summary>Tells the owning wizard (logical parent of its items) to update its buttons.</summary>
        private static void OnNavigationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Wizard wizard = ((WizardPage)d).Parent as Wizard;
            if (wizard != null)
            {
                wizard.UpdateButtons();
            }
        }
    }
}

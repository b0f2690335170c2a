/*
 * A toolbar button control: a UserControl wrapping a single Button that exposes text, an icon
 * template and a separator flag as dependency properties so they can be set or bound from XAML,
 * and that forwards the inner button's Click. Handlers added to Click are attached directly to the
 * inner Button.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.StartupManager.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for ToolbarButton.xaml
    /// </summary>
    public partial class ToolbarButton : UserControl
    {
        public string Text
        {
            set { SetValue(TextProperty, value); }
            get { return (string)GetValue(TextProperty); }
        }
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ToolbarButton));

        public DataTemplate IconPath
        {
            set { SetValue(IconPathProperty, value); }
            get { return (DataTemplate)GetValue(IconPathProperty); }
        }
        public static readonly DependencyProperty IconPathProperty = DependencyProperty.Register("IconPath", typeof(DataTemplate), typeof(ToolbarButton));

        public bool HasSeperator
        {
            set { SetValue(HasSeperatorProperty, value); }
            get { return (bool)GetValue(HasSeperatorProperty); }
        }
        /// <summary>
        /// Registered without metadata, so the default is false; the constructor sets true as a
        /// local value, which an attribute set in XAML then overrides.
        /// </summary>
        public static readonly DependencyProperty HasSeperatorProperty = DependencyProperty.Register("HasSeperator", typeof(bool), typeof(ToolbarButton));


        public ToolbarButton()
        {
            InitializeComponent();
            HasSeperator = true;
        }

        /// <summary>
        /// AddOwner reuses ButtonBase.ClickEvent rather than registering a new event, so the inner
        /// button's click is the same routed event that handlers subscribed here receive.
        /// </summary>
        public static readonly RoutedEvent ClickEvent = System.Windows.Controls.Primitives.ButtonBase.ClickEvent.AddOwner(typeof(ToolbarButton));
        /// <summary>
        /// Occurs when the Button is pressed and released. 
        /// </summary>
        public event RoutedEventHandler Click
        {
            add { Button.AddHandler(ClickEvent, value); }
            remove { Button.RemoveHandler(ClickEvent, value); }
        }
    }
}

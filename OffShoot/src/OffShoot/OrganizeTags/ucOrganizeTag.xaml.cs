/*
 * Shows one organize tag, supplied as the DataContext, as a header with an optional menu. Each
 * DataContext change runs OrganizeTag_DataContextChanged. That handler picks the header text and
 * the visible menu parts from the tag's runtime type and its Variable. Choosing a form from the
 * customize submenu updates the tag in place and re-runs the same handler. Header, MenuVisible and
 * DeleteVisible raise PropertyChanged so XAML bindings follow them. Removing a tag is left to the
 * owner, which receives the bound CustomOrganizeTag through DeletionEvent.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OffShootSettings;
using Localization;

namespace OffShoot.OrganizeTags
{
    /// <summary>
    /// Interaction logic for ucOrganizeTag.xaml
    /// </summary>
    public partial class ucOrganizeTag : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backs MenuVisible. Each of the three setters in this class raises PropertyChanged only
        /// when the value actually changes, so repeated assignments from the DataContext handler
        /// cause no extra binding updates.
        /// </summary>
        private bool m_MenuVisible;
        public bool MenuVisible
        {
            get => m_MenuVisible;
            set
            {
                if (value != m_MenuVisible)
                {
                    m_MenuVisible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private bool m_DeleteVisible;
        public bool DeleteVisible
        {
            get => m_DeleteVisible;
            set
            {
                if (value != m_DeleteVisible)
                {
                    m_DeleteVisible = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string m_Header;
        public string Header
        {
            get => m_Header;
            set
            {
                if (value != m_Header)
                {
                    m_Header = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument. The raised name matches the bound property, which is what makes the binding
        /// refresh.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Raised by Delete_Click with the bound custom tag as the argument and this control as the
        /// sender. This control removes nothing itself; taking the tag out of any collection is up
        /// to the subscriber.
        /// </summary>
        public delegate void DeletionEventHandler(object sender, CustomOrganizeTag organizeTag);
        public event DeletionEventHandler DeletionEvent;

        public ucOrganizeTag()
        {
            InitializeComponent();
            // Subscribing before any DataContext is set means both an inherited context and the
            // overload below trigger the header logic.
            DataContextChanged += OrganizeTag_DataContextChanged;
        }

        public ucOrganizeTag(IOrganizeTag organizeTag) : this()
        {
            // Runs after this(), so the DataContextChanged subscription already exists and the
            // handler fires for this assignment.
            DataContext = organizeTag;
        }

        /// <summary>
        /// Sections run in order: the custom-tag section, then the customize-menu section, then the
        /// default-tag lookup. The default-tag lookup overwrites Header when it applies and returns
        /// at the first matching variable. This handler only ever sets MenuVisible and
        /// DeleteVisible to true. It never reads its event arguments, which lets
        /// CustomMenuItem_Click call it directly.
        /// </summary>
        private void OrganizeTag_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Show DeleteMenuItem if this is a CustomOrganizeTag
            if (DataContext != null
                && DataContext is CustomOrganizeTag)
            {
                DeleteVisible
                    = MenuVisible
                    = true;
                // Strips every leading '{' and every trailing '}'. For example, a Variable of
                // "{Project}" becomes the header "Project".
                Header = ((CustomOrganizeTag)DataContext).Variable.TrimStart('{').TrimEnd('}');
            }

            // Customizable tags offer their forms in the menu; the header follows the chosen form.
            if (DataContext is DefaultCustomizableOrganizeTag customizableTag)
            {
                MenuVisible = true;
                // The submenu items are generated from the tag's MenuItems, so each generated
                // item's DataContext is the entry that CustomMenuItem_Click reads back.
                CustomizeMenuItem.ItemsSource = customizableTag.MenuItems;
            }
            // Assigned on every call, so a context that is not customizable collapses the submenu
            // again.
            CustomizeMenuItem.Visibility = DataContext is DefaultCustomizableOrganizeTag ? Visibility.Visible : Visibility.Collapsed;

            if (DataContext != null
                && DataContext is DefaultOrganizeTag)
            {
                var variable = (DataContext as IOrganizeTag).Variable;

                // Each VAR_ value from SettingProvider is compared in turn. The first match sets a
                // localized header and returns, which skips the fallback at the end.
                if (variable == SettingProvider.Instance.VAR_YEAR4)
                {
                    Header = Localized.OrganizeElementYear4;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_YEAR2)
                {
                    Header = Localized.OrganizeElementYear2;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_MONTH)
                {
                    Header = Localized.OrganizeElementMonth;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_DAY)
                {
                    Header = Localized.OrganizeElementDay;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_HOUR)
                {
                    Header = Localized.OrganizeElementHour;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_MINUTE)
                {
                    Header = Localized.OrganizeElementMinute;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_SECOND)
                {
                    Header = Localized.OrganizeElementSecond;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_FILE_YEAR4)
                {
                    Header = Localized.OrganizeElementFileYear4;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_FILE_YEAR2)
                {
                    Header = Localized.OrganizeElementFileYear2;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_FILE_MONTH)
                {
                    Header = Localized.OrganizeElementFileMonth;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_FILE_DAY)
                {
                    Header = Localized.OrganizeElementFileDay;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_FILE_HOUR)
                {
                    Header = Localized.OrganizeElementFileHour;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_FILE_MINUTE)
                {
                    Header = Localized.OrganizeElementFileMinute;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_FILE_SECOND)
                {
                    Header = Localized.OrganizeElementFileSecond;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_CONTENT_YEAR4)
                {
                    Header = Localized.OrganizeElementContentYear4;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_CONTENT_YEAR2)
                {
                    Header = Localized.OrganizeElementContentYear2;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_CONTENT_MONTH)
                {
                    Header = Localized.OrganizeElementContentMonth;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_CONTENT_DAY)
                {
                    Header = Localized.OrganizeElementContentDay;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_CONTENT_HOUR)
                {
                    Header = Localized.OrganizeElementContentHour;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_CONTENT_MINUTE)
                {
                    Header = Localized.OrganizeElementContentMinute;
                    return;
                }

                if (variable == SettingProvider.Instance.VAR_CONTENT_SECOND)
                {
                    Header = Localized.OrganizeElementContentSecond;
                    return;
                }

                // Fallback for variables with no localized name: the raw Variable with its
                // surrounding braces removed, the same way custom tags are shown.
                Header = (DataContext as IOrganizeTag).Variable.TrimStart('{').TrimEnd('}');
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext != null
                && DataContext is CustomOrganizeTag)
            {
                DeletionEvent?.Invoke(this, DataContext as CustomOrganizeTag);
            }
        }

        private void CustomMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // e.OriginalSource is the clicked submenu item, whose DataContext comes from the tag's
            // MenuItems. Clicks whose source is not a MenuItem carrying a CustomMenuItem are
            // ignored.
            if (DataContext is DefaultCustomizableOrganizeTag customizableTag
                && (e.OriginalSource as MenuItem)?.DataContext is CustomMenuItem menuItem)
            {
                customizableTag.Select(menuItem);
                // The DataContext object stays the same, so DataContextChanged does not fire.
                // Calling the handler directly recomputes Header and the menu from the tag's state
                // after Select.
                OrganizeTag_DataContextChanged(this, new DependencyPropertyChangedEventArgs());
            }
        }

        private void Menu_MouseMove(object sender, MouseEventArgs e)
        {
            // Marking the routed event handled stops it bubbling, so normally registered MouseMove
            // handlers on ancestor elements do not run while the pointer moves over the menu.
            e.Handled = true;
        }

        public override string ToString()
        {
            // Returns the raw Variable with its braces kept, not the display Header, and returns
            // null when nothing is bound.
            if (DataContext == null)
            {
                return null;
            }

            return (DataContext as IOrganizeTag).Variable;
        }
    }
}

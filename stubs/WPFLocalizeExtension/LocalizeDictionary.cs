// Stand-in for WPFLocalizeExtension (package not served): LocalizeDictionary (Instance, Culture,
// MergedAvailableCultures), the {lex:Loc Key} markup extension and the ResxLocalizationProvider attached properties.
// The texts come from Localization.Localized; {lex:Loc} is a WPF binding to the dictionary's indexer, so a change of
// Culture updates every bound text. Compiled into the app, whose XAML maps lex: to WPFLocalizeExtension.Extensions
// (the markup compiler does not read XmlnsDefinition from the assembly it compiles), so the XAML-facing types,
// LocExtension and ResxLocalizationProvider, both live there.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using Localization;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary : INotifyPropertyChanged
    {
        private static readonly Lazy<LocalizeDictionary> _instance = new Lazy<LocalizeDictionary>(() => new LocalizeDictionary());

        private ObservableCollection<CultureInfo> _mergedAvailableCultures;

        private LocalizeDictionary()
        {
        }

        public static LocalizeDictionary Instance => _instance.Value;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The culture of the texts; setting it also sets Localized.Culture, so code and XAML read the same language.
        /// </summary>
        public CultureInfo Culture
        {
            get => Localized.Culture ?? CultureInfo.CurrentUICulture;
            set
            {
                Localized.Culture = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
            }
        }

        /// <summary>
        /// The cultures Localized has texts for: the neutral resources and each satellite found.
        /// </summary>
        public ObservableCollection<CultureInfo> MergedAvailableCultures =>
            _mergedAvailableCultures ??= new ObservableCollection<CultureInfo>(CultureInfo.GetCultures(CultureTypes.AllCultures)
                .Where(culture => culture.Equals(CultureInfo.InvariantCulture) || HasResources(culture)));

        /// <summary>
        /// The text of a key in the current culture; the key itself when Localized has no such text.
        /// </summary>
        public string this[string key] => Localized.ResourceManager.GetString(key, Culture) ?? key;

        private static bool HasResources(CultureInfo culture)
        {
            try
            {
                return Localized.ResourceManager.GetResourceSet(culture, true, false) != null;
            }
            catch (MissingManifestResourceException)
            {
                return false;
            }
        }
    }
}

namespace WPFLocalizeExtension.Extensions
{
    using WPFLocalizeExtension.Engine;

    /// <summary>
    /// {lex:Loc Key}: the localized text of Key, following LocalizeDictionary.Culture.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    public class LocExtension : MarkupExtension
    {
        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var binding = new Binding($"[{Key}]") { Source = LocalizeDictionary.Instance, Mode = BindingMode.OneWay };
            return binding.ProvideValue(serviceProvider);
        }
    }

    /// <summary>
    /// The attached properties XAML sets to name the resource dictionary; the texts always come from Localized.
    /// </summary>
    public static class ResxLocalizationProvider
    {
        public static readonly DependencyProperty DefaultAssemblyProperty =
            DependencyProperty.RegisterAttached("DefaultAssembly", typeof(string), typeof(ResxLocalizationProvider), new PropertyMetadata(null));

        public static readonly DependencyProperty DefaultDictionaryProperty =
            DependencyProperty.RegisterAttached("DefaultDictionary", typeof(string), typeof(ResxLocalizationProvider), new PropertyMetadata(null));

        public static string GetDefaultAssembly(DependencyObject obj) => (string)obj.GetValue(DefaultAssemblyProperty);

        public static void SetDefaultAssembly(DependencyObject obj, string value) => obj.SetValue(DefaultAssemblyProperty, value);

        public static string GetDefaultDictionary(DependencyObject obj) => (string)obj.GetValue(DefaultDictionaryProperty);

        public static void SetDefaultDictionary(DependencyObject obj, string value) => obj.SetValue(DefaultDictionaryProperty, value);
    }
}

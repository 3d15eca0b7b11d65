/*
 * The process-wide UI language. T looks a key up in the table of the current language (Persian
 * for every language but English), falling back to the other table and then to the key itself;
 * F formats the found text with its arguments. The indexer serves TExtension's "[key]" bindings,
 * which are refreshed by the "Item[]" change raised with LanguageChanged.
 */
using System.ComponentModel;
using System.Globalization;

namespace GallaVia.Localization;

public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();

    private Loc() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LanguageChanged;

    public AppLanguage Language { get; private set; } = AppLanguage.Persian;

    public bool IsEnglish => Language == AppLanguage.English;

    public bool IsPersian => !IsEnglish;

    public System.Windows.FlowDirection FlowDirection =>
        IsEnglish ? System.Windows.FlowDirection.LeftToRight : System.Windows.FlowDirection.RightToLeft;

    public string this[string key] => T(key);

    public void SetLanguage(AppLanguage language)
    {
        if (Language == language) return;
        Language = language;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowDirection)));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private IReadOnlyDictionary<string, string> Table => IsEnglish ? StringsEn.Table : StringsFa.Table;

    private IReadOnlyDictionary<string, string> OtherTable => IsEnglish ? StringsFa.Table : StringsEn.Table;

    public static bool Has(string key) => Instance.Table.ContainsKey(key);

    public static string T(string key) =>
        Instance.Table.TryGetValue(key, out var text) || Instance.OtherTable.TryGetValue(key, out text) ? text : key;

    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);
}

using SolvaTro.Core;

namespace SolvaTro.UI
{
    /// <summary>
    /// Localized texts for XAML bindings: {Binding T[btn_play]} reads L.S("btn_play").
    /// </summary>
    public sealed class Strings : ObservableObject
    {
        public string this[string key] => L.S(key);

        /// <summary>
        /// Re-reads every bound text after a language change ("Item[]" is WPF's name for all
        /// indexer bindings).
        /// </summary>
        public void Refresh()
        {
            Raise("Item[]");
        }
    }
}

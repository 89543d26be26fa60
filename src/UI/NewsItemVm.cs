using System.Windows.Input;

namespace SolvaTro.UI
{
    /// <summary>
    /// One news entry in the news column; clicking it opens its url.
    /// </summary>
    public sealed class NewsItemVm
    {
        public NewsItemVm(string date, string title, string text, string? url)
        {
            Date = date;
            Title = title;
            Text = text;
            Url = url;
            OpenCommand = new RelayCommand(() => MainViewModel.OpenUrl(Url), null);
        }

        public string Date { get; }
        public string Title { get; }
        public string Text { get; }
        public string? Url { get; }
        public ICommand OpenCommand { get; }
    }
}

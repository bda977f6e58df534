/*
 * Only IsSelected raises PropertyChanged, so other properties are for display once set.
 */
using System.ComponentModel;

namespace ValsaNex.Views
{
    public sealed class LeftoverReviewItem : INotifyPropertyChanged
    {
        private bool selected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsSelected
        {
            get => selected;
            set
            {
                // Skipping unchanged values stops needless change notices.
                if (selected == value) return;
                selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
        public string Type { get; set; } = "";
        public string Location { get; set; } = "";
        public long Bytes { get; set; }
        public string Assessment { get; set; } = "";
        /// <summary>
        /// Only a Type of exactly "File" gets a size, e.g. 1536 bytes shows as 1.50 KB; other types
        /// show a dash.
        /// </summary>
        public string SizeDisplay => Type == "File" ? (Bytes / 1024.0).ToString("F2") + " KB" : "-";
    }
}

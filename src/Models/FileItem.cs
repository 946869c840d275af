/*
 * Represents one row of the file list. Only Status raises PropertyChanged, so a bound view follows
 * processing-state changes, while changes to the other properties are not announced.
 */
using System.ComponentModel;

namespace TelvaRia.Models
{
    // 列表中的一行文件及其处理状态
    public sealed class FileItem : INotifyPropertyChanged
    {
        public string FullPath { get; set; }
        public string FileName { get; set; }
        public string SizeText { get; set; }
        public string TypeText { get; set; }
        public long Size { get; set; }

        private string _status = "待处理";
        public string Status
        {
            get { return _status; }
            // Raises the event only on an actual change of value.
            set { if (_status != value) { _status = value; OnPropertyChanged("Status"); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }
}

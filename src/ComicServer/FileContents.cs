/*
 * Represents one dropped .zip or .pdf file as a list of TransItem transfer units and tracks how
 * many of them have been sent. Parse only stores the path, and Update then rebuilds the list by
 * extension. A PDF becomes one direct-copy item, and each matching zip image becomes a full-size
 * item plus a thumbnail item. Every item is subscribed to, so when its IsTransferFinished turns
 * true, FinishedCount rises and the UI is notified. Dispose releases the item streams and closes
 * the archive.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

using ICSharpCode.SharpZipLib.Zip;
using SybeVo.Helper;

namespace MilServer
{
    public class FileContents : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
        private string _Filename = "";
        public string Filename
        {
            get
            {
                return _Filename;
            }
            set
            {
                _Filename = value;
                // Name and ContentName are both derived from Filename, so Name is re-announced
                // here; ContentName gets no notification of its own.
                OnPropertyChanged("Filename");
                OnPropertyChanged("Name");
            }
        }
        public string Name
        {
            get
            {

                if (string.IsNullOrEmpty(Filename))
                {
                    return "";
                }
                return Path.GetFileName(Filename);
            }
        }
        public string ContentName
        {
            get
            {
                if (string.IsNullOrEmpty(Filename))
                {
                    return "";
                }
                // ContentName names the per-file folder on the receiving side. For example,
                // "C:\books\vol1.zip" gives "vol1", so items are targeted under Contents\vol1.
                return Path.GetFileNameWithoutExtension(Filename);
            }
        }
        public bool IsTransferFinished
        {
            get
            {
                // An empty list counts as not finished, because All would return true when there
                // are no items.
                if (TransferItems != null && TransferItems.Count >= 1)
                {
                    return TransferItems.All(c => c.IsTransferFinished);
                }
                return false;
            }
        }
        /// <summary>
        /// Relative folder names that prefix every target Filename sent to the client; thumbnails
        /// go one level deeper, inside each content folder.
        /// </summary>
        public static string ContentsDir = "Contents";
        public static string ThumbnailDir = ".thumbnail";


        ObservableCollection<TransItem> _TransferItems;
        public ObservableCollection<TransItem> TransferItems
        {
            get
            {
                if (_TransferItems == null)
                {
                    _TransferItems = new ObservableCollection<TransItem>();
                }
                return _TransferItems;
            }
            set
            {
                _TransferItems = value;
            }
        }

        public int Count
        {
            get
            {
                if (TransferItems != null)
                {
                    return TransferItems.Count;
                }
                return 0;
            }
        }
        int _FinishedCount;
        public int FinishedCount
        {
            get
            {
                return _FinishedCount;
            }
            set
            {
                _FinishedCount = value;
                OnPropertyChanged("FinishedCount");
                // IsTransferFinished is computed from the items, so it is re-announced whenever
                // the finished count moves.
                OnPropertyChanged("IsTransferFinished");
            }
        }
        /// <summary>
        /// Only records the path; the item list stays empty until Update is called.
        /// </summary>
        public static FileContents Parse(string filename)
        {
            var c = new FileContents();
            c.Filename = filename;
            return c;
        }
        public void Clear()
        {
            // Dispose runs before the list is emptied, so the old items' streams and archive are
            // released while they are still reachable.
            Dispose();
            TransferItems.Clear();
        }


        public void Update()
        {
            // Any extension other than .zip or .pdf leaves the list untouched; ToLower makes the
            // check case-insensitive.
            var ext = System.IO.Path.GetExtension(Filename).ToLower();

            if (ext.Equals(".zip"))
            {
                UpdateZip();
            }
            if (ext.Equals(".pdf"))
            {
                UpdatePDF();
            }
        }
        private void UpdatePDF()
        {
            Clear();
            var contentsDir = Path.Combine(ContentsDir, ContentName);

            // The PDF is sent unchanged from disk, so this item needs no zip reference and gets no
            // thumbnail.
            var item = new TransItem()
            {
                IsThumbnail = false,
                DirectCopy = true,
                DirectCopyFilename = Filename,
                Filename = Path.Combine(contentsDir, Path.GetFileName(Filename))
            };
            item.PropertyChanged += TransItem_PropertyChanged;
            TransferItems.Add(item);
            OnPropertyChanged("Count");
        }
        private void UpdateZip()
        {
            // The archive is opened before Clear, so a failure to open it leaves the existing
            // items in place. The new ZipFile is then shared by every item built below and stays
            // open until Dispose.
            var zip = new ZipFile(Filename);

            Clear();
            var contentsDir = Path.Combine(ContentsDir, ContentName);
            var thumbnailDir = Path.Combine(contentsDir, ThumbnailDir);
            foreach (ZipEntry entry in zip)
            {
                // Only names matching MainWindow.SupportedFiles (.jpg or .png, in any case) become
                // items. Folders inside the archive are flattened to the file name, so "a/01.jpg"
                // targets Contents\vol1\01.jpg and Contents\vol1\.thumbnail\01.jpg.
                if (entry.IsDirectory == false && Regex.IsMatch(entry.Name, MainWindow.SupportedFiles, RegexOptions.IgnoreCase))
                {
                    var item = new TransItem()
                    {
                        Zip = zip,
                        Entry = entry,
                        IsThumbnail = false,
                        Filename = Path.Combine(contentsDir, Path.GetFileName(entry.Name))
                    };
                    item.PropertyChanged += TransItem_PropertyChanged;
                    TransferItems.Add(item);

                    // Each image gets a second item for the same entry, listed right after the
                    // full image, whose stream is a scaled JPEG.
                    var thumbItem = new TransItem()
                    {
                        Zip = zip,
                        Entry = entry,
                        IsThumbnail = true,
                        Filename = Path.Combine(thumbnailDir, Path.GetFileName(entry.Name))
                    };
                    thumbItem.PropertyChanged += TransItem_PropertyChanged;
                    TransferItems.Add(thumbItem);
                }
            }
            OnPropertyChanged("Count");
        }
        void TransItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change reported as finished counts; setting IsTransferFinished back to false
            // raises the event but leaves FinishedCount as it is.
            if (e.PropertyName.Equals("IsTransferFinished") && (sender as TransItem).IsTransferFinished)
            {
                FinishedCount += 1;
            }
        }

        public void Dispose()
        {
            foreach (var item in TransferItems)
            {
                item.Dispose();

                // Items built from one archive share a single ZipFile, so Close is called on that
                // same object once per item.
                if (item.Zip != null)
                {
                    item.Zip.Close();
                }
            }
        }
    }
}

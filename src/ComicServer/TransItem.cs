/*
 * Describes one file to send to the client and produces its bytes on demand. The source is a file
 * read from disk, a zip entry decompressed into memory, or that entry shrunk to a JPEG thumbnail.
 * GetDataStream opens the stream and keeps it in the item, and Dispose releases it, so each send
 * pairs one call with one Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Media;
using ICSharpCode.SharpZipLib.Zip;
using SybeVo.Helper;

namespace MilServer
{
    public class TransItem : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Target size in pixels for the longer side of a thumbnail.
        /// </summary>
        public static int ThumbnailSize = 175;
        public string DirectCopyFilename;
        public string Filename;
        public ZipEntry Entry;
        public ZipFile Zip;
        public bool DirectCopy;
        public bool IsThumbnail;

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

        private bool _IsTransferFinished;

        public bool IsTransferFinished
        {
            get
            {
                return _IsTransferFinished;
            }
            set
            {
                _IsTransferFinished = value;
                // Raised on every set, even to the same value; FileContents listens for it to
                // count finished items.
                OnPropertyChanged("IsTransferFinished");
            }
        }
        public Stream imageStream;
        private Stream thumbnailStream;
        public void Dispose()
        {
            if (imageStream != null)
            {
                imageStream.Dispose();
                imageStream = null;
            }
            if (thumbnailStream != null)
            {
                thumbnailStream.Dispose();
                thumbnailStream = null;
            }
            // Runs a full collection on every Dispose, which MainWindow calls once per sent item.
            GC.Collect();
        }
        public Stream GetDataStream()
        {
            if (DirectCopy)
            {
                imageStream = File.OpenRead(DirectCopyFilename);
                return imageStream;
            }
            if (!IsThumbnail)
            {
                // The entry is fully decompressed into memory, so the returned stream has a Length
                // for the filename reply and is read from position 0.
                using (var stored = this.Zip.GetInputStream(this.Entry))
                {
                    imageStream = new MemoryStream();
                    stored.CopyTo(imageStream);
                    imageStream.Position = 0;
                }
                return imageStream;
            }
            else
            {
                using (var stored = this.Zip.GetInputStream(this.Entry))
                {
                    imageStream = new MemoryStream();
                    stored.CopyTo(imageStream);
                    imageStream.Position = 0;
                    // Decoded from the in-memory copy, which stays referenced in imageStream
                    // because GDI+ needs its source stream open while the Image is in use.
                    using (var source = Image.FromStream(imageStream, false, false))
                    {
                        // For example, a 1200x1800 page becomes 116x175 after the int casts and is
                        // re-encoded as JPEG, whatever its source format.
                        System.Windows.Size size = PictureHelper.GetResize(source.Width, source.Height, ThumbnailSize, ThumbnailSize);

                        thumbnailStream = new MemoryStream();
                        using (var target = source.GetThumbnailImage((int)size.Width, (int)size.Height, null, IntPtr.Zero))
                        {
                            target.Save(thumbnailStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                            thumbnailStream.Position = 0;
                        }
                        return thumbnailStream;

                    }
                }
            }
        }
    }
}

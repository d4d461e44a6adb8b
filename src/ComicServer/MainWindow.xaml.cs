/*
 * Runs the main window of a small TCP file server. The user drops .zip and .pdf files or folders
 * onto a list, and a BackgroundWorker listens on port 3300, accepts one client and answers its
 * line-based requests. It stops when the queue is empty, when the client goes quiet, or when the
 * user stops it. Items holds the FileContents, transferItems is a live query flattening all their
 * TransItems, and Next picks the first unfinished one. Sending an item marks it finished, and
 * CountUp updates the MBsec throughput.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using ICSharpCode.SharpZipLib.Zip;

namespace MilServer
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Regex used by FileContents to select zip entries by name; it is matched there with
        /// IgnoreCase.
        /// </summary>
        public static string SupportedFiles = @"\.jpg$|\.png$";
        /// <summary>
        /// Used as the listener socket's send and receive buffer size, which comes to 131070 bytes.
        /// </summary>
        public static int BufferSize = 65535 * 2;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                // Notifications are posted to the window's dispatcher because MBsec is set from
                // the worker thread in CountUp. The handlers therefore run later on the UI thread,
                // not inside the setter.
                window.Dispatcher.BeginInvoke(new Action(() => handler(this, e)));
            }

        }

        private ObservableCollection<FileContents> _Items;

        public ObservableCollection<FileContents> Items
        {
            get
            {
                if (_Items == null)
                {
                    _Items = new ObservableCollection<FileContents>();
                }
                return _Items;
            }
            set
            {
                _Items = value;
            }
        }

        private BackgroundWorker bw = new BackgroundWorker();
        private IEnumerable<TransItem> transferItems;
        private double _MBSec;

        public double MBsec
        {
            get
            {
                return _MBSec;
            }
            set
            {
                // Stored truncated to two decimals; for example, 12.3456 becomes 12.34.
                _MBSec = ToRoundDown(value, 2);
                OnPropertyChanged("MBsec");
            }
        }
        public static double ToRoundDown(double dValue, int iDigits)
        {
            double dCoef = System.Math.Pow(10, iDigits);
            // Truncates toward zero: 1.239 gives floor(123.9)/100 = 1.23, and -1.239 gives
            // ceiling(-123.9)/100 = -1.23.
            return dValue > 0 ? System.Math.Floor(dValue * dCoef) / dCoef : System.Math.Ceiling(dValue * dCoef) / dCoef;
        }
        public MainWindow()
        {
            InitializeComponent();
            InitServerProcess();
            // This is a deferred LINQ query, not a snapshot. Each enumeration walks the current
            // Items and their current TransferItems, so the worker sees files dropped later
            // without this field being reassigned.
            transferItems =
            Items.SelectMany(c => c.TransferItems, (c, i) => i);

        }

        /// <summary>
        /// Connection and transfer state shared by the worker and UI threads; currentItem and
        /// currentStream carry the file being sent from one request line to the next.
        /// </summary>
        private TcpListener listener;
        private TcpClient client;
        private int sendcount = 0;
        private long totalBytes = 0;

        private TransItem currentItem;

        private Stream currentStream;
        private bool fileend = false;
        private void Wait_Button_Click(object sender, RoutedEventArgs e)
        {
            WaitToggle();
        }
        private void WaitToggle()
        {
            // DoWork never reads CancellationPending, so ShutDown is what ends a running worker:
            // closing the listener and client makes a blocked AcceptTcpClient or stream call fail.
            if (bw.IsBusy)
            {
                ShutDown();
                bw.CancelAsync();
                return;
            }
            bw.RunWorkerAsync();
        }
        private void Clear_Button_Click(object sender, RoutedEventArgs e)
        {
            ClearItems();
        }

        private void File_ListBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only drags that carry file paths are accepted; anything else shows the no-drop
            // effect.
            if (e.Data.GetData(DataFormats.FileDrop) != null)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
        private void File_ListBox_Drop(object sender, DragEventArgs e)
        {
            var items = e.Data.GetData(DataFormats.FileDrop) as string[];
            UpdateItems(items);
        }
        private void InitServerProcess()
        {
            // Listens on every local address at port 3300. The same listener object is reused
            // across runs: DoWork starts it and ShutDown stops it.
            listener = new TcpListener(IPAddress.Any, 3300);
            listener.Server.ReceiveBufferSize = BufferSize;
            listener.Server.SendBufferSize = BufferSize;

            bw = new BackgroundWorker();
            bw.WorkerSupportsCancellation = true;

            // Runs after DoWork ends, however it ended. The reset is marshalled to the UI thread,
            // which also disposes any item left half-sent.
            bw.RunWorkerCompleted += (s, args) =>
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Wait_Button.Content = "待機";
                        sendcount = 0;
                        totalBytes = 0;
                        if (currentItem != null)
                        {
                            currentItem.Dispose();
                            currentItem = null;
                        }
                    }));
                };

            bw.DoWork += (s, args) =>
                {
                    try
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.Wait_Button.Content = "停止";
                        }));
                        listener.Start();
                        // Blocks until one client connects. Only that client is served in this
                        // run; serving another client needs the worker to be started again.
                        client = listener.AcceptTcpClient();

                        NetworkStream ns = client.GetStream();
                        StreamReader sr = new StreamReader(ns);
                        StreamWriter sw = new StreamWriter(ns);
                        Stopwatch mbsec = new Stopwatch();
                        mbsec.Start();
                        Stopwatch sw_last = new Stopwatch();
                        sw_last.Start();

                        while (true)
                        {
                            if (ns.DataAvailable == false)
                            {
                                // The client is dropped after more than 10 seconds without
                                // incoming data. The clock starts with the run and restarts after
                                // each completed get; a filename request alone does not restart
                                // it.
                                if (sw_last.Elapsed.TotalSeconds > 10)
                                {
                                    ShutDown();
                                    break;
                                }
                                System.Threading.Thread.Sleep(1);
                                continue;
                            }
                            string receiveMessage = sr.ReadLine();

                            // Items are owned by the UI thread, so the count and Next are
                            // evaluated through Dispatcher.Invoke. When there is nothing to send,
                            // the client gets an empty line and the connection is closed.
                            if (this.Dispatcher.Invoke(() => transferItems.Count()) < 1)
                            {
                                sw.WriteLine("");
                                sw.Flush();
                                ShutDown();
                                break;
                            }
                            if (currentItem == null)
                            {
                                currentItem = this.Dispatcher.Invoke(() => Next());
                                if (currentItem == null)
                                {
                                    sw.WriteLine("");
                                    sw.Flush();
                                    ShutDown();
                                    break;
                                }
                            }

                            // A "filename" line opens the current item's data and replies with the
                            // URI-escaped text "target?length", for example
                            // "Contents\vol1\01.jpg?52311" escaped. A later line starting with
                            // "get" sends exactly those bytes on the same stream.
                            if ("filename".Equals(receiveMessage))
                            {
                                currentStream = currentItem.GetDataStream();
                                var filenameUTF8 = System.Uri.EscapeDataString(currentItem.Filename + "?" + currentStream.Length.ToString());
                                sw.WriteLine(filenameUTF8);
                                sw.Flush();
                            }
                            else if (currentStream != null)
                            {
                                // After a send, disposing the item also disposes currentStream, so
                                // CanRead turns false. A repeated get is then ignored until the
                                // next filename request opens a new stream.
                                if (currentStream.CanRead)
                                {
                                    if (receiveMessage.StartsWith("get"))
                                    {
                                        // The whole stream is copied straight to the
                                        // NetworkStream, bypassing the StreamWriter; the client
                                        // must read exactly the length announced in the filename
                                        // reply.
                                        currentStream.CopyTo(ns);
                                        ns.Flush();
                                        CountUp(mbsec, currentStream.Length);
                                        // Marking the item finished makes Next skip it and raises
                                        // FileContents.FinishedCount through its PropertyChanged
                                        // subscription; this happens on the worker thread.
                                        currentItem.IsTransferFinished = true;
                                        currentItem.Dispose();
                                        currentItem = null;
                                        sw_last.Restart();
                                    }
                                }
                            }
                        }
                    }
                    catch (SocketException socketException)
                    {
                        // Interrupted is what a blocked accept reports when ShutDown stops the
                        // listener, so stopping on purpose shows no message.
                        if (socketException.SocketErrorCode != SocketError.Interrupted)
                        {
                            ShowMessage(socketException.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowMessage(ex.Message);
                    }
                };
        }

        /// <summary>
        /// Called from both threads. A failure here goes straight to MessageBox, unlike
        /// ShowMessage, which posts to the dispatcher.
        /// </summary>
        private void ShutDown()
        {
            try
            {
                if (listener != null)
                {
                    listener.Stop();
                }
                if (client != null)
                {
                    client.Close();
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
            }
        }
        private TransItem Next()
        {
            // Returns the first unfinished item in drop order across all files, with each full
            // image ahead of its thumbnail; it returns null when every item is done.
            var items = transferItems.Where(lc => lc.IsTransferFinished == false);
            return items.FirstOrDefault();
        }
        private void CountUp(Stopwatch sw, long sendLength)
        {
            this.sendcount++;
            totalBytes += sendLength;
            // Integer division gives whole megabytes, so the rate updates only once at least 1 MiB
            // has been sent. For example, 3,500,000 bytes gives 3, and after 2 seconds MBsec is
            // 1.5.
            var mb = totalBytes / 1024 / 1024;
            if (mb > 0)
            {
                MBsec = mb / sw.Elapsed.TotalSeconds;
            }
        }
        private void ShowMessage(string message)
        {
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(message);
            }));
        }

        /// <summary>
        /// Files other than .zip or .pdf are skipped. A path that is not an existing file is
        /// treated as a folder and adds only the .zip files in it and all its subfolders. A file
        /// already listed (same full path, ignoring case) is skipped before Update opens it.
        /// </summary>
        private void UpdateItems(string[] filenames)
        {
            foreach (var f in filenames)
            {
                var file = new FileInfo(f);
                if (file.Exists)
                {
                    var ext = file.Extension.ToLower();
                    if (!ext.Equals(".zip") && !ext.Equals(".pdf"))
                    {
                        continue;
                    }
                    var item = FileContents.Parse(f);
                    if (IsNotListed(item))
                    {
                        item.Update();
                        Items.Add(item);
                    }
                }
                else
                {
                    var dir = new DirectoryInfo(f);
                    if (dir.Exists)
                    {
                        UpdateItems(Directory.GetFiles(f, "*.zip", SearchOption.AllDirectories));
                    }
                }
            }
            OnPropertyChanged("Items");
        }
        private void ClearItems()
        {
            // Each archive and stream is released before the list is emptied.
            foreach (var item in Items)
            {
                item.Dispose();
            }
            Items.Clear();
            OnPropertyChanged("Items");
        }
        private bool IsNotListed(FileContents c)
        {
            var items = Items.Where(lc => lc.Filename.ToLower() == c.Filename.ToLower());
            if (items != null && items.Count() >= 1)
            {
                return false;
            }
            return true;
        }
    }
}

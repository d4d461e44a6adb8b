/*
 * Exercises how files become transfer items: a PDF dropped into a temp folder is parsed into a
 * `FileContents` with one `TransItem`, and zip entries are wrapped in `TransItem`s directly. Each
 * test builds its inputs on disk under a per-instance temp folder, reads the item's data stream
 * back, and checks the bytes, the thumbnail shape or the finished count.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace MilServer.Tests
{
    public class TransferTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random folder
        /// under the temp path.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TransferTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Recursive, so the PDF and any zips a test wrote are removed with the folder.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DroppedPdfIsSentWholeAndCountedWhenFinished()
        {
            var path = Path.Combine(dir, "book.pdf");
            var bytes = new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2d, 0x31, 0x2e, 0x34, 0x0a };
            File.WriteAllBytes(path, bytes);

            var contents = FileContents.Parse(path);
            // The transfer items are checked only after `Update`.
            contents.Update();

            var item = Assert.Single(contents.TransferItems);
            // The expected name nests the file under `Contents` and a folder named after the file
            // without its extension.
            Assert.Equal(Path.Combine("Contents", "book", "book.pdf"), item.Filename);
            var sent = new MemoryStream();
            // The extra read handle stays open during the copy, so this test passes only if the
            // item can read the file while another handle has it open.
            using (File.OpenRead(path))
            {
                item.GetDataStream().CopyTo(sent);
            }
            item.Dispose();
            Assert.Equal(bytes, sent.ToArray());

            Assert.False(contents.IsTransferFinished);
            // Marking the only item finished brings `FinishedCount` to 1, which is all the
            // container needs to report itself finished.
            item.IsTransferFinished = true;
            Assert.Equal(1, contents.FinishedCount);
            Assert.True(contents.IsTransferFinished);
        }

        [Fact]
        public void ZipPageIsSentAsStored()
        {
            var page = MakePage(40, 30);
            using (var zip = MakeZip(page))
            {
                var item = new TransItem() { Zip = zip, Entry = zip.GetEntry("page.png") };
                var sent = new MemoryStream();
                item.GetDataStream().CopyTo(sent);
                item.Dispose();
                // The item's stream must give back the exact PNG bytes that went into the zip.
                Assert.Equal(page, sent.ToArray());
            }
        }

        [Fact]
        public void ThumbnailIsJpegWithLongSideOfThumbnailSize()
        {
            var sizes = new[] { new Size(400, 300), new Size(300, 400) };
            foreach (var size in sizes)
            {
                using (var zip = MakeZip(MakePage(size.Width, size.Height)))
                {
                    var item = new TransItem() { Zip = zip, Entry = zip.GetEntry("page.png"), IsThumbnail = true };
                    using (var thumbnail = Image.FromStream(item.GetDataStream()))
                    {
                        Assert.Equal(ImageFormat.Jpeg, thumbnail.RawFormat);
                        // For 400x300 the width must equal `ThumbnailSize`, and for 300x400 the
                        // height must.
                        Assert.Equal(TransItem.ThumbnailSize, Math.Max(thumbnail.Width, thumbnail.Height));
                        // Orientation is kept: a landscape page gives a landscape thumbnail.
                        Assert.Equal(size.Width > size.Height, thumbnail.Width > thumbnail.Height);
                    }
                    item.Dispose();
                }
            }
        }

        private static byte[] MakePage(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private ZipFile MakeZip(byte[] page)
        {
            // A random name lets one test build several zips in the same folder, as the thumbnail
            // loop does.
            var path = Path.Combine(dir, Path.GetRandomFileName() + ".zip");
            using (var output = new ZipOutputStream(File.Create(path)))
            {
                output.PutNextEntry(new ZipEntry("page.png"));
                output.Write(page, 0, page.Length);
            }
            // The output stream is disposed first, so the archive is complete before `ZipFile`
            // opens it.
            return new ZipFile(path);
        }
    }
}

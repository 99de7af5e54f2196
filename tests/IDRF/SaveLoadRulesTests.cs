using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BRIMEVEL.IDRF;
using Xunit;

namespace BRIMEVEL.Tests.IDRF
{
    /// <summary>
    /// Saving and loading a document (files, streams, buffer layouts, the integrity hash,
    /// frames, clones and multi-threaded parsing).
    /// </summary>
    public class SaveLoadRulesTests
    {
        static TIDRF Load(byte[] buffer)
        {
            TIDRF idrf = new TIDRF();
            new IDRFBinaryProcessor().ParseBinaryIDRF(buffer, ref idrf, new BinaryProcessorDecoderMode(buffer));
            return idrf;
        }

        static TIDRF LoadMultiThreaded(byte[] buffer)
        {
            TIDRF idrf = new TIDRF();
            BinaryProcessorDecoderMode mode = new BinaryProcessorDecoderMode(buffer);
            mode.MultiThreaded = true;
            new IDRFBinaryProcessor().ParseBinaryIDRF(buffer, ref idrf, mode);
            return idrf;
        }

        /// <summary>
        /// Pages with rows of keywords and anchored words, a text box, a graph, a meta tag, tables
        /// and an image on each.
        /// </summary>
        static TIDRF ManyPages(int pages)
        {
            TIDRF idrf = new TIDRF();
            TDocument doc = idrf.Document;
            for (int p = 0; p < pages; p++)
            {
                doc.AddPage(800, 600, 40, 40);
                for (int row = 0; row < 10; row++)
                {
                    TParagraph pair = TestDocuments.Paragraph(doc, p, 60 + row * 40, 50, "Key" + row, "Value" + p);
                    doc.AddKeyword(new List<TWord> { pair.Words[0] }, new List<TWord> { pair.Words[1] });
                    doc.AddAnchor(new List<IAnchorableType> { TestDocuments.Paragraph(doc, p, 80 + row * 40, 50, "Anchor" + row) });
                }
                doc.AddTextBox(TestDocuments.Loc(600, 50, 640, 250, p));
                doc.AddGraph(TestDocuments.Loc(650, 50, 700, 250, p));
                TParagraph note = TestDocuments.Paragraph(doc, p, 720, 50, "Note");
                doc.AddMetaTag(new TMetaTag(note.Location.Clone() as TLocation, new List<IDocumentElement> { note }, doc));
                for (int t = 0; t < 4; t++)
                {
                    TLocation cell = TestDocuments.Loc(50 + t * 100, 420, 140 + t * 100, 500, p);
                    doc.AddTable(cell, new List<TLocation> { cell }, new List<TLocation> { cell });
                }
                doc.AddImage(TestDocuments.Png(20, 10, System.Drawing.Color.Blue), TestDocuments.Loc(740, 300, 750, 320, p));
            }
            return idrf;
        }

        [Fact]
        public void SaveToFileWritesALoadableFileAndKeepsAnExistingOneUnlessTold()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            string folder = Path.Combine(Path.GetTempPath(), "SaveLoadRulesTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, "doc.idrf");
                Assert.True(idrf.SaveToFile(path, false));
                Assert.Equal(TestDocuments.Describe(idrf.Document), TestDocuments.Describe(Load(File.ReadAllBytes(path)).Document));

                File.WriteAllBytes(path, new byte[100000]);
                Assert.False(idrf.SaveToFile(path, false));
                Assert.Equal(100000, new FileInfo(path).Length);

                // The hash covers every byte to the end, so a load proves no tail of the longer old file is left.
                Assert.True(idrf.SaveToFile(path, true));
                Assert.Equal(TestDocuments.Describe(idrf.Document), TestDocuments.Describe(Load(File.ReadAllBytes(path)).Document));

                string missing = Path.Combine(folder, "missing", "doc.idrf");
                Assert.False(idrf.SaveToFile(missing, true));
                Assert.False(Directory.Exists(Path.GetDirectoryName(missing)));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void EveryBufferLayoutLoadsBackTheSameDocument()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            List<string> expected = TestDocuments.Describe(idrf.Document);
            IDRFBinaryProcessor processor = new IDRFBinaryProcessor();

            // Not per page: one deflated root block, or with the uncompressed flag one plain block.
            byte[] deflated = processor.GetBinaryBuffer(idrf, BinaryProcessorFlagsEnum.NoneSet);
            byte[] plain = processor.GetBinaryBuffer(idrf, BinaryProcessorFlagsEnum.SaveUncompressed);
            Assert.Equal(expected, TestDocuments.Describe(Load(deflated).Document));
            Assert.Equal(expected, TestDocuments.Describe(Load(plain).Document));
            Assert.Equal(expected, TestDocuments.Describe(Load(processor.GetStreamBuffer(idrf, BinaryProcessorFlagsEnum.ForceTImageCompression).ToArray()).Document));
            // Byte for byte, through a one-byte-per-character encoding.
            Encoding bytes = Encoding.GetEncoding(28591);
            string invoice = bytes.GetString(Encoding.Unicode.GetBytes("Invoice"));
            Assert.Contains(invoice, bytes.GetString(plain));
            Assert.DoesNotContain(invoice, bytes.GetString(deflated));

            MemoryStream perPage = processor.GetStreamBuffer(idrf, BinaryProcessorFlagsEnum.PerPageProcessing);
            Assert.Equal(0, perPage.Position);
            TIDRF loaded = new TIDRF();
            processor.ParseBinaryIDRF(perPage, ref loaded, new BinaryProcessorDecoderMode(perPage));
            Assert.Equal(expected, TestDocuments.Describe(loaded.Document));
        }

        [Fact]
        public void AChangedByteIsRefusedUnlessTheBufferIgnoresTheIntegrityCheck()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            byte[] hashed = idrf.SaveToStream().ToArray();
            byte[] unhashed = new IDRFBinaryProcessor().GetBinaryBuffer(idrf,
                BinaryProcessorFlagsEnum.PerPageProcessing | BinaryProcessorFlagsEnum.IgnoreIntegrityCheck);

            // Images are stored unpacked: turn the name TImage_0 into TImage_7.
            foreach (byte[] buffer in new[] { hashed, unhashed })
                buffer[IndexOf(buffer, Encoding.Unicode.GetBytes("TImage_0")) + 14] = (byte)'7';

            Assert.Null(Load(hashed));
            TIDRF loaded = Load(unhashed);
            Assert.NotNull(loaded.Document.GetImage("TImage_7"));
            Assert.Null(loaded.Document.GetImage("TImage_0"));
        }

        static int IndexOf(byte[] buffer, byte[] part)
        {
            for (int i = 0; i + part.Length <= buffer.Length; i++)
                if (buffer.Skip(i).Take(part.Length).SequenceEqual(part))
                    return i;
            throw new InvalidOperationException("not found");
        }

        [Fact]
        public void ABufferThatIsNotAnIdrfLoadsAsNull()
        {
            byte[] saved = TestDocuments.TwoPages().SaveToStream().ToArray();
            byte[] renamed = (byte[])saved.Clone();
            renamed[0] = (byte)'X';

            Assert.Null(Load(renamed));
            Assert.Null(Load(saved.Take(39).ToArray()));
        }

        [Fact]
        public void AnImageTooSmallToAddIsSkippedAndTheRestLoads()
        {
            TIDRF idrf = TestDocuments.TwoPages();
            TImage image = idrf.Document.GetImage(0);
            image.Location.Bottom = image.Location.Top + 1;

            TIDRF loaded = Load(idrf.SaveToStream().ToArray());

            Assert.NotNull(loaded);
            Assert.Null(loaded.Document.GetImage(image.Name));
            Assert.Equal(TestDocuments.Describe(idrf.Document).Where(line => !line.StartsWith("TImage ")), TestDocuments.Describe(loaded.Document));
        }

        [Fact]
        public void AFrameHoldsThePagesPackedAndUnpacksEachOnUse()
        {
            TIDRF idrf = TestDocuments.TwoPages();

            TIDRF frame = IDRFBinaryProcessor.CreateFrameIDRF(idrf.SaveToStream().ToArray());

            Assert.Equal(2, frame.Document.PagesCount);
            Assert.Null(frame.Document.GetPageWithoutRestoring(0).Tree);
            Assert.Null(frame.Document.GetPageWithoutRestoring(1).Tree);
            // The counts come from the page counters, before any page is unpacked.
            Assert.Equal(idrf.Document.WordsCount, frame.Document.WordsCount);
            Assert.Equal(idrf.Document.ParagraphsCount, frame.Document.ParagraphsCount);
            Assert.Equal(idrf.Document.TablesCount, frame.Document.TablesCount);
            Assert.Equal(idrf.Document.ImagesCount, frame.Document.ImagesCount);
            Assert.Equal(TestDocuments.Describe(idrf.Document), TestDocuments.Describe(frame.Document));
        }

        [Fact]
        public void ClonesHoldTheSameDocumentAndChangeApart()
        {
            TIDRF idrf = TestDocuments.TwoPages();

            TIDRF copy = idrf.NewClone();
            Assert.Equal(TestDocuments.Describe(idrf.Document), TestDocuments.Describe(copy.Document));
            TestDocuments.Paragraph(copy.Document, 0, 700, 50, "OnlyInCopy");
            Assert.DoesNotContain(TestDocuments.Describe(idrf.Document), line => line.Contains("OnlyInCopy"));

            // Clone is rebuilt from the loaded document's saved binary, which takes in its live pages
            // first; elements sharing a place may come back in another order.
            TIDRF loaded = Load(idrf.SaveToStream().ToArray());
            TestDocuments.Paragraph(loaded.Document, 1, 700, 50, "Edited");
            TIDRF clone = (TIDRF)loaded.Clone();
            Assert.Equal(TestDocuments.Describe(loaded.Document).OrderBy(line => line), TestDocuments.Describe(clone.Document).OrderBy(line => line));
            TestDocuments.Paragraph(clone.Document, 0, 700, 50, "OnlyInClone");
            Assert.DoesNotContain(TestDocuments.Describe(loaded.Document), line => line.Contains("OnlyInClone"));
        }

        [Fact]
        public void MultiThreadedParsingGivesTheSameDocumentAsSingleThreaded()
        {
            TIDRF idrf = ManyPages(16);
            byte[] saved = idrf.SaveToStream().ToArray();
            List<string> single = TestDocuments.Describe(Load(saved).Document);
            Assert.Equal(TestDocuments.Describe(idrf.Document), single);

            // The queue threads parse the pages while the reading thread adds the tables, and all of
            // them name and add elements of the one document; a clash shows only now and then, so
            // the parse is repeated.
            for (int run = 0; run < 20; run++)
            {
                TIDRF loaded = LoadMultiThreaded(saved);
                Assert.NotNull(loaded);
                Assert.Equal(single, TestDocuments.Describe(loaded.Document));
            }
        }

        [Fact]
        public void ARefusedMultiThreadedParseLeavesNoQueueThreadBehind()
        {
            byte[] saved = new IDRFBinaryProcessor().GetBinaryBuffer(ManyPages(4),
                BinaryProcessorFlagsEnum.PerPageProcessing | BinaryProcessorFlagsEnum.IgnoreIntegrityCheck);
            // A last block whose size runs past the end stops the parse after the pages were queued.
            byte[] broken = new byte[saved.Length + 20];
            Buffer.BlockCopy(saved, 0, broken, 0, saved.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(0x7F040000), 0, broken, saved.Length, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(1000000), 0, broken, saved.Length + 4, 4);

            for (int run = 0; run < 3; run++)
                Assert.Null(LoadMultiThreaded(broken));

            // Queue threads end once told that no more pages come; Mono names the thread after them.
            int left = QueueThreads();
            for (int wait = 0; wait < 100 && left > 0; wait++)
            {
                Thread.Sleep(100);
                left = QueueThreads();
            }
            Assert.Equal(0, left);
        }

        static int QueueThreads()
        {
            int count = 0;
            foreach (string task in Directory.GetDirectories("/proc/self/task"))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(task, "comm")).StartsWith("IDRF binary pro"))
                        count++;
                }
                catch (IOException) { } // the thread ended meanwhile
            }
            return count;
        }
    }
}

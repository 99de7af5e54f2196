using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BRIMEVEL.IDRF;

namespace BRIMEVEL.Tests.IDRF
{
    /// <summary>
    /// Builds the small documents the tests share, through the library's own calls.
    /// </summary>
    static class TestDocuments
    {
        public static TLocation Loc(float top, float left, float bottom, float right, int page)
        {
            return new TLocation(top, left, bottom, right, page, page);
        }

        public static PNGMemoryStream Png(int width, int height, Color color)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(color);
                MemoryStream ms = new MemoryStream();
                bitmap.Save(ms, ImageFormat.Png);
                return new PNGMemoryStream(ms.ToArray());
            }
        }

        /// <summary>
        /// A paragraph of the given words, laid left to right on one line.
        /// </summary>
        public static TParagraph Paragraph(TDocument doc, int page, float top, float left, params string[] words)
        {
            List<TWord> list = new List<TWord>();
            foreach (string text in words)
            {
                float width = 8 * text.Length;
                list.Add(doc.AddWord(Loc(top, left, top + 12, left + width, page), text));
                left += width + 6;
            }
            return doc.AddParagraph(list);
        }

        /// <summary>
        /// Two pages holding one element of each kind.
        /// </summary>
        public static TIDRF TwoPages()
        {
            TIDRF idrf = new TIDRF();
            TDocument doc = idrf.Document;
            doc.AddPage(800, 600, 40, 40);
            doc.AddPage(800, 600, 40, 40);

            TParagraph invoice = Paragraph(doc, 0, 60, 50, "Invoice", "Number");
            TParagraph total = Paragraph(doc, 0, 100, 50, "Total", "120.00");
            doc.AddKeyword(new List<TWord> { total.Words[0] }, new List<TWord> { total.Words[1] });
            doc.AddImage(Png(20, 10, Color.Red), Loc(200, 300, 210, 320, 0));
            doc.AddAnchor(new List<IAnchorableType> { invoice });
            doc.AddTextBox(Loc(300, 50, 340, 250, 0));

            Paragraph(doc, 1, 60, 50, "Item", "Amount");
            doc.AddTable(Loc(50, 40, 200, 400, 1),
                new List<TLocation> { Loc(50, 40, 80, 400, 1), Loc(80, 40, 200, 400, 1) },
                new List<TLocation> { Loc(50, 40, 200, 200, 1), Loc(50, 200, 200, 400, 1) });
            doc.AddGraph(Loc(300, 50, 400, 250, 1));
            TParagraph note = Paragraph(doc, 1, 500, 50, "Note");
            doc.AddMetaTag(new TMetaTag(note.Location.Clone() as TLocation, new List<IDocumentElement> { note }, doc));
            return idrf;
        }

        public static TIDRF SaveAndLoad(TIDRF idrf)
        {
            MemoryStream saved = idrf.SaveToStream();
            TIDRF loaded = new TIDRF();
            new IDRFBinaryProcessor().ParseBinaryIDRF(saved, ref loaded, new BinaryProcessorDecoderMode(saved.ToArray()));
            return loaded;
        }

        /// <summary>
        /// Every page, then every element of its tree in reading order with its name, place and text.
        /// </summary>
        public static List<string> Describe(TDocument doc)
        {
            List<string> lines = new List<string>();
            for (int p = 0; p < doc.PagesCount; p++)
            {
                TPage page = doc.GetPage(p);
                lines.Add("page " + p + " " + page.Height + "x" + page.Width);
                for (T2DNode node = doc.GetFirstNodeByPage(p, false, Dimention.Y);
                    node != null && node.Element.Location.StartPage == p; node = doc.GetNextNode(node, Dimention.Y))
                {
                    TLocation l = node.Element.Location;
                    lines.Add(node.Element.GetType().Name + " " + node.Element.Name + " " + l.Top + "," + l.Left + ","
                        + l.Bottom + "," + l.Right + "," + l.StartPage + "," + l.EndPage + " " + node.Element);
                }
            }
            return lines;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BRIMEVEL.IDRF;
using FlowChartGraphics;

namespace Example
{
    /// <summary>
    /// Does a caller's part: builds a small document and a small chart, saves and reloads both,
    /// writes a picture of each page and prints what it did.
    /// Usage: Example.exe OUTPUT_FOLDER
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe OUTPUT_FOLDER");
                return 2;
            }
            try
            {
                Directory.CreateDirectory(args[0]);
                Write(args[0], "document", BuildDocument());
                Write(args[0], "chart", BuildChart());
                return 0;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("cannot write to " + args[0] + ": " + e.Message);
                return 1;
            }
        }

        static TLocation Loc(float top, float left, float bottom, float right, int page)
        {
            return new TLocation(top, left, bottom, right, page, page);
        }

        static TParagraph Line(TDocument doc, int page, float top, float left, params string[] texts)
        {
            List<TWord> words = new List<TWord>();
            foreach (string text in texts)
            {
                words.Add(doc.AddWord(Loc(top, left, top + 14, left + 9 * text.Length, page), text));
                left += 9 * text.Length + 8;
            }
            return doc.AddParagraph(words);
        }

        static TIDRF BuildDocument()
        {
            TIDRF idrf = new TIDRF();
            TDocument doc = idrf.Document;
            doc.AddPage(842, 595, 40, 40);
            doc.AddPage(842, 595, 40, 40);

            TParagraph title = Line(doc, 0, 60, 50, "Invoice", "2026-117");
            TParagraph total = Line(doc, 0, 120, 50, "Total:", "1,250.00");
            doc.AddKeyword(new List<TWord> { total.Words[0] }, new List<TWord> { total.Words[1] });
            doc.AddAnchor(new List<IAnchorableType> { title });
            using (Bitmap logo = new Bitmap(60, 30))
            {
                using (Graphics g = Graphics.FromImage(logo))
                    g.Clear(Color.SteelBlue);
                MemoryStream png = new MemoryStream();
                logo.Save(png, ImageFormat.Png);
                doc.AddImage(new PNGMemoryStream(png.ToArray()), Loc(50, 450, 80, 510, 0));
            }

            Line(doc, 1, 60, 50, "Item", "Amount");
            Line(doc, 1, 80, 50, "Paper", "250.00");
            doc.AddTable(Loc(55, 45, 100, 300, 1),
                new List<TLocation> { Loc(55, 45, 77, 300, 1), Loc(77, 45, 100, 300, 1) },
                new List<TLocation> { Loc(55, 45, 100, 110, 1), Loc(55, 110, 100, 300, 1) });
            return idrf;
        }

        static FlowChartGraphicalItem Stage(string name, int id, int left, int top)
        {
            FlowChartGraphicalItem stage = new FlowChartGraphicalItem();
            stage.ItemName = "Approver";
            stage.stagename = name;
            stage.ExecutingStage = id;
            stage.Left = left;
            stage.Top = top;
            stage.Width = 200;
            stage.Height = 150;
            stage.Users.Add("anna");
            FlowChartAction approve = new FlowChartAction { ActionName = "approve", ActionCaption = "Approve", ActionLinkIndex = 1, Executor = id };
            stage.Actions.Add(approve);
            stage.ActiveActions.Add(approve);
            return stage;
        }

        static TIDRF BuildChart()
        {
            TIDRF idrf = new TIDRF();
            TPage page = idrf.Document.AddPage(400, 800, 0, 0);
            FlowChartGraphicsClass chart = new FlowChartGraphicsClass();

            FlowChartGraphicalItem review = Stage("Review", 1, 40, 120);
            review.Active = true;
            FlowChartGraphicalItem split = new FlowChartGraphicalItem();
            split.ItemName = "operator";
            split.Operator = true;
            split.Actionstring = "Split";
            split.Left = 330;
            split.Top = 175;
            split.Width = 40;
            split.Height = 40;
            FlowChartGraphicalItem archive = Stage("Archive", 2, 480, 120);
            // Each item lists the items whose arrows lead to it.
            split.ConectedSquares.Add(review);
            split.Captions.Add("Approve");
            archive.ConectedSquares.Add(split);

            chart.DrawStage(page.Graphics, idrf, review, null, null);
            chart.DrawStage(page.Graphics, idrf, archive, null, null);
            chart.DrawOperator(page.Graphics, idrf, split, 40);
            chart.DrawOperatorsArrows(page.Graphics, idrf, split);
            chart.DrawStageArrows(page.Graphics, idrf, archive);
            return idrf;
        }

        static void Write(string folder, string name, TIDRF idrf)
        {
            string file = Path.Combine(folder, name + ".idrf");
            if (!idrf.SaveToFile(file, true))
                throw new IOException("saving " + file + " failed");
            Console.WriteLine("wrote " + file);

            TIDRF loaded = new TIDRF();
            byte[] saved = File.ReadAllBytes(file);
            new IDRFBinaryProcessor().ParseBinaryIDRF(saved, ref loaded, new BinaryProcessorDecoderMode(saved));
            if (loaded == null)
                throw new IOException("loading " + file + " failed");
            TDocument doc = loaded.Document;
            Console.WriteLine("loaded " + file + ": " + doc.PagesCount + " pages, "
                + doc.GetElementCountByType(typeof(TParagraph)) + " paragraphs, "
                + doc.GetElementCountByType(typeof(TTable)) + " tables, "
                + doc.GetElementCountByType(typeof(TKeyword)) + " keywords, "
                + doc.GetElementCountByType(typeof(TAnchor)) + " anchors, "
                + doc.GetElementCountByType(typeof(TImage)) + " images");

            for (int i = 0; i < doc.PagesCount; i++)
            {
                string picture = Path.Combine(folder, name + "-page" + (i + 1) + ".png");
                File.WriteAllBytes(picture, doc.Visualizator.GetScreenshotAsBitmap(i, 100));
                Console.WriteLine("wrote " + picture);
            }
        }
    }
}

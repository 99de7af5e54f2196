using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using BRIMEVEL.IDRF;
using BRIMEVEL.TranslationManager;
using FlowChartGraphics;
using Xunit;

namespace BRIMEVEL.Tests.FlowChart
{
    /// <summary>
    /// Workflow charts drawn onto page 0 of an IDRF document by FlowChartGraphicsClass.
    /// </summary>
    public class FlowChartTests
    {
        static FlowChartTests()
        {
            // A caller's own translation of the Edit link, registered before the chart class
            // registers its default texts (the first registration of a key wins).
            new TmDicComponent().MultiLangTexts = new[] { "Edit=Bearbeiten" };
        }

        #region Helpers

        static TIDRF OnePage()
        {
            TIDRF idrf = new TIDRF();
            idrf.Document.AddPage(600, 800, 0, 0);
            return idrf;
        }

        static FlowChartGraphicalItem Stage(int left, int top, string kind, string name)
        {
            return new FlowChartGraphicalItem { Left = left, Top = top, Width = 180, Height = 100, ItemName = kind, stagename = name };
        }

        static FlowChartGraphicalItem Operator(int left, int top, string kind)
        {
            return new FlowChartGraphicalItem { Left = left, Top = top, Width = 40, Height = 40, Operator = true, Actionstring = kind };
        }

        static FlowChartAction Action(string name, int link, string caption = null)
        {
            return new FlowChartAction { ActionName = name, ActionIndex = 1, ActionLinkIndex = link, Executor = 7, ActionCaption = caption };
        }

        static void Draw(TIDRF idrf, FlowChartGraphicalItem stage, bool simulating = false)
        {
            new FlowChartGraphicsClass { IsSimulating = simulating }.DrawStage(idrf.Document.GetPage(0).Graphics, idrf, stage, null, null);
        }

        static List<TWord> Words(TIDRF idrf)
        {
            return idrf.Document.GetAllElementsByType<TParagraph>().SelectMany(p => p.Words).ToList();
        }

        static TWord Word(TIDRF idrf, string text)
        {
            return Words(idrf).Single(w => w.Text == text);
        }

        static List<string> Anchors(TIDRF idrf)
        {
            return idrf.Document.GetAllElementsByType<TAnchor>().Select(a => a.Name).ToList();
        }

        static Bitmap Picture(TIDRF idrf)
        {
            byte[] png = idrf.Document.Visualizator.GetScreenshotAsBitmap(0, 100);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4).ToArray());
            return new Bitmap(new MemoryStream(png));
        }

        static void AssertPixel(Color expected, Bitmap picture, int x, int y)
        {
            Assert.Equal(expected.ToArgb(), picture.GetPixel(x, y).ToArgb());
        }

        /// <summary>
        /// Whether a pixel of the colour lies on row y between x1 and x2.
        /// </summary>
        static bool RowHas(Bitmap picture, int y, int x1, int x2, Color colour)
        {
            for (int x = x1; x <= x2; x++)
                if (picture.GetPixel(x, y).ToArgb() == colour.ToArgb())
                    return true;
            return false;
        }

        #endregion

        [Fact]
        public void DrawStagePutsCaptionFilesActionsUsersAndFrameOnThePage()
        {
            TIDRF idrf = OnePage();
            FlowChartGraphicalItem stage = Stage(100, 100, "Document", "Invoice check");
            stage.Height = 60;
            stage.ExecutingStage = 7;
            stage.Active = true;
            stage.Users.Add("alice");
            stage.Roles.Add("clerk");
            stage.FilesList.Add(new FlowChartFile { filename = "invoice.pdf", fileid = 3, EntryPointId = 11 });
            stage.AffectedDocuments.Add(11);
            stage.Actions.Add(Action("approve", 2));
            stage.ActiveActions.AddRange(stage.Actions);

            Draw(idrf, stage);

            TWord name = Word(idrf, "Invoice check");
            Assert.Equal(new[] { 107f, 127f }, new[] { name.Location.Top, name.Location.Left });
            foreach (string text in new[] { "ID:", "7", "invoice.pdf", "Approve" })
                Assert.Contains(Words(idrf), w => w.Text == text);
            TImage users = idrf.Document.GetAllElementsByType<TImage>().Single();
            Assert.Equal(new TLocation(109, 243, 141, 275, 0, 0), users.Location);
            TAnchor usersAnchor = idrf.Document.GetAllElementsByType<TAnchor>().Single(a => a.Elements.Contains(users));
            Assert.Equal("users:Users|                        \r\nalice\r\n\r\nRoles|\r\nclerk\r\n\r\n\r\n:end:90", usersAnchor.Name);
            Assert.Contains("hint:Invoice check\r\n:end:90", Anchors(idrf));
            Assert.Contains("action:approve:1:7:Approve::", Anchors(idrf));
            // Header 50, one file row, one action row: the box grows to hold them.
            Assert.Equal(100, stage.Height);

            using (Bitmap picture = Picture(idrf))
            {
                AssertPixel(Color.Red, picture, 100, 150);                            // active frame, left edge
                AssertPixel(Color.FromArgb(219, 229, 241), picture, 260, 190);        // Document fill
                AssertPixel(Color.FromArgb(90, 90, 90), picture, 283, 150);           // shadow
                AssertPixel(Color.White, picture, 400, 150);
            }
        }

        [Fact]
        public void DrawStageGraphicsColoursOnlyActiveStagesAndFramesActiveAndObserverOnesRed()
        {
            TIDRF idrf = OnePage();
            FlowChartGraphicsClass chart = new FlowChartGraphicsClass();
            TGraphics gfx = idrf.Document.GetPage(0).Graphics;
            FlowChartGraphicalItem active = Stage(20, 20, "Approver", "A");
            active.Active = true;
            chart.DrawStageGraphics(gfx, idrf, active);
            chart.DrawStageGraphics(gfx, idrf, Stage(250, 20, "Approver", "B"));
            chart.DrawStageGraphics(gfx, idrf, Stage(480, 20, "observer", "C"));

            using (Bitmap picture = Picture(idrf))
            {
                AssertPixel(Color.FromArgb(242, 219, 219), picture, 100, 100);
                AssertPixel(Color.Red, picture, 20, 70);
                AssertPixel(Color.LightGray, picture, 330, 100);
                Assert.NotEqual(Color.Red.ToArgb(), picture.GetPixel(250, 70).ToArgb());
                AssertPixel(Color.LightGray, picture, 560, 100);
                AssertPixel(Color.Red, picture, 480, 70);
                // The dashed separator under the header.
                Assert.True(RowHas(picture, 65, 22, 100, Color.Black));
            }
        }

        [Fact]
        public void DrawOperatorDrawsEachKindAndNothingForAnUnknownOne()
        {
            TIDRF idrf = OnePage();
            FlowChartGraphicsClass chart = new FlowChartGraphicsClass();
            TGraphics gfx = idrf.Document.GetPage(0).Graphics;
            string[] kinds = { "Split", "Or", "And", "Join", "Ok", "Fail" };
            Color[] discs = { Color.FromArgb(0, 118, 186), Color.FromArgb(0, 164, 79), Color.FromArgb(131, 45, 137),
                Color.FromArgb(238, 48, 35), Color.FromArgb(112, 73, 243), Color.FromArgb(255, 62, 62) };
            for (int k = 0; k < kinds.Length; k++)
                chart.DrawOperator(gfx, idrf, Operator(20 + 130 * k, 200, kinds[k]), 100);
            int operations = gfx.GraphicalOperations.Count;
            int words = Words(idrf).Count;

            chart.DrawOperator(gfx, idrf, Operator(20, 400, "Xor"), 100);

            Assert.Equal(operations, gfx.GraphicalOperations.Count);
            Assert.Equal(words, Words(idrf).Count);
            using (Bitmap picture = Picture(idrf))
                for (int k = 0; k < kinds.Length; k++)
                {
                    TWord name = Word(idrf, kinds[k].ToUpper());
                    Assert.Equal(228, name.Location.Top);
                    Assert.Equal(Color.White, name.FontColour);
                    AssertPixel(discs[k], picture, 20 + 130 * k + 67, 206);
                }
        }

        [Fact]
        public void StageArrowsCaptionTheirSourceStackUpAndAreRedOnlyFromActiveStages()
        {
            TIDRF idrf = OnePage();
            FlowChartGraphicalItem target = Stage(50, 50, "Document", "Target");
            FlowChartGraphicalItem active = Stage(450, 150, "Approver", "Active");
            active.Active = true;
            FlowChartGraphicalItem edited = Stage(450, 400, "Document", "Edited");
            edited.Active = true;
            edited.Edited = true;
            target.ConectedSquares.AddRange(new[] { active, edited });
            target.Captions.AddRange(new[] { "Approve", "Edit" });
            target.RejectedSquares.Add(active);

            new FlowChartGraphicsClass().DrawStageArrows(idrf.Document.GetPage(0).Graphics, idrf, target);

            // Each listed stage is an arrow's source: its captions stand at its right, 17 above each other from its bottom.
            Assert.Equal(new[] { 217f, 640f }, new[] { Word(idrf, "Approve").Location.Top, Word(idrf, "Approve").Location.Left });
            Assert.Equal(new[] { 203f, 640f }, new[] { Word(idrf, "Reject").Location.Top, Word(idrf, "Reject").Location.Left });
            Assert.Equal(467f, Word(idrf, "Bearbeiten").Location.Top);
            Assert.Equal(34, active.drawedarrowscount);
            Assert.Equal(17, edited.drawedarrowscount);
            using (Bitmap picture = Picture(idrf))
            {
                Assert.True(RowHas(picture, 233, 631, 660, Color.Red));                    // active: red
                Assert.True(RowHas(picture, 216, 631, 660, Color.DarkOrange));             // reject
                Assert.False(RowHas(picture, 483, 631, 660, Color.Red));                   // edited: not red
                Assert.True(RowHas(picture, 483, 631, 660, Color.FromArgb(119, 129, 241)));
            }
        }

        [Fact]
        public void OperatorArrowsCaptionOnlyStagesAndThetaSetsTheHeadLength()
        {
            TIDRF idrf = OnePage();
            FlowChartGraphicalItem op = Operator(100, 300, "Or");
            FlowChartGraphicalItem stage = Stage(400, 100, "Document", "Next");
            FlowChartGraphicalItem next = Operator(400, 450, "And");
            op.ConectedSquares.AddRange(new[] { stage, next });
            op.Captions.AddRange(new[] { "Done", "Fail" });
            op.RejectedSquares.Add(stage);

            new FlowChartGraphicsClass().DrawOperatorsArrows(idrf.Document.GetPage(0).Graphics, idrf, op);

            Assert.Equal(new[] { "Done" }, Words(idrf).Select(w => w.Text));
            Assert.Equal(new[] { 167f, 590f }, new[] { Word(idrf, "Done").Location.Top, Word(idrf, "Done").Location.Left });
            Assert.Equal(17, stage.drawedarrowscount);
            Assert.Equal(0, next.drawedarrowscount);

            // A horizontal arrow between operators, its tip at (140, 320): the default head is
            // about 20 long, a larger Theta makes it shorter.
            foreach (float theta in new[] { 0.5f, 2f })
            {
                TIDRF chart = OnePage();
                FlowChartGraphicalItem left = Operator(100, 300, "Or");
                left.ConectedSquares.Add(Operator(400, 300, "And"));
                left.Captions.Add("");
                new FlowChartGraphicsClass { Theta = theta }.DrawOperatorsArrows(chart.Document.GetPage(0).Graphics, chart, left);
                using (Bitmap picture = Picture(chart))
                {
                    AssertPixel(Color.DimGray, picture, 200, 320);                          // shaft
                    Assert.Equal(theta == 0.5f, picture.GetPixel(155, 323).ToArgb() == Color.DimGray.ToArgb());
                }
            }
        }

        [Fact]
        public void ActiveStageListsOnlyItsAffectedVisibleFilesWithEditAndRejectLinks()
        {
            TIDRF idrf = OnePage();
            FlowChartGraphicalItem stage = Stage(100, 100, "Document", "Files");
            stage.ExecutingStage = 7;
            stage.Active = true;
            stage.ShowEdit = true;
            stage.ShowReject = true;
            stage.FilesList.Add(new FlowChartFile { filename = "a.pdf", fileid = 3, EntryPointId = 11, FileHistory = { "v1 by alice" } });
            stage.FilesList.Add(new FlowChartFile { filename = "other.pdf", EntryPointId = 12 });
            stage.FilesList.Add(new FlowChartFile { filename = "rejected.pdf", EntryPointId = 11, rejected = true });
            stage.FilesList.Add(new FlowChartFile { filename = "hidden.pdf", EntryPointId = 11, Visible = false });
            stage.FilesList.Add(new FlowChartFile { filename = "a_rather_long_name_of_2024.pdf", fileid = 4, EntryPointId = 11 });
            stage.AffectedDocuments.Add(11);
            stage.Actions.AddRange(new[] { Action("edit", 0, "Modify"), Action("reject", 0), Action("create", 0) });
            stage.ActiveActions.AddRange(stage.Actions);

            Draw(idrf, stage);

            List<string> texts = Words(idrf).Select(w => w.Text).ToList();
            Assert.Contains("a.pdf", texts);
            Assert.DoesNotContain("other.pdf", texts);
            Assert.DoesNotContain("rejected.pdf", texts);
            Assert.DoesNotContain("hidden.pdf", texts);
            string shortened = texts.Single(t => t.StartsWith("..."));
            Assert.True(shortened.Length < 30 && "a_rather_long_name_of_2024.pdf".EndsWith(shortened.Substring(3)), shortened);
            // Edit, reject and unlinked actions get no action row.
            Assert.DoesNotContain("Create", texts);
            Assert.Contains("hint:Document History\r\n\r\nv1 by alice\r\n\r\n:end:90", Anchors(idrf));
            Assert.Contains("action:Reject:11:7:Reject:3:Reject", Anchors(idrf));
            Assert.Contains("action:Edit:11:7:Edit:4:Modify", Anchors(idrf));
            Assert.Equal(new[] { 150f, 165f }, Words(idrf).Where(w => w.Text == "Reject").Select(w => w.Location.Top).OrderBy(t => t));
            // The Edit link is sized to its translated caption: "Bearbeiten" is wider than
            // "Reject", which is wider than "Edit".
            TWord edit = Words(idrf).First(w => w.Text == "Bearbeiten");
            Assert.True(edit.Location.Width > Words(idrf).First(w => w.Text == "Reject").Location.Width);
        }

        [Fact]
        public void CustomMessageIsWrappedToTheWidthOfTheBox()
        {
            TIDRF idrf = OnePage();
            FlowChartGraphicalItem stage = Stage(100, 100, "Document", "Note");
            stage.custommessage = "Please check the totals against the signed delivery note before approving";

            Draw(idrf, stage);

            List<TWord> lines = Words(idrf).Where(w => w.Location.Left == 117 && w.Location.Top >= 165).OrderBy(w => w.Location.Top).ToList();
            Assert.Equal("Message:", lines[0].Text);
            Assert.True(lines.Count > 2);
            Assert.Equal(stage.custommessage, string.Join(" ", lines.Skip(1).Select(w => w.Text)));
            Assert.All(lines, w => Assert.True(w.Location.Right <= stage.Left + stage.Width, w.Text + " " + w.Location));
            Assert.True(stage.Height >= lines.Last().Location.Bottom - stage.Top);

            // A word wider than the box is cut over as many lines as it takes, losing no character.
            TIDRF cut = OnePage();
            FlowChartGraphicalItem narrow = Stage(100, 100, "Document", "Note");
            narrow.custommessage = "Check INV2024000123456789ABCDEFGHIJKLMNOPQRSTU now";
            Draw(cut, narrow);
            List<TWord> pieces = Words(cut).Where(w => w.Location.Left == 117 && w.Location.Top >= 165).OrderBy(w => w.Location.Top).Skip(1).ToList();
            Assert.Equal(narrow.custommessage.Replace(" ", ""), string.Concat(pieces.Select(w => w.Text)));
            Assert.All(pieces, w => Assert.True(w.Location.Right <= narrow.Left + narrow.Width, w.Text));
        }

        [Fact]
        public void StageNameWiderThanTheBoxIsCutToTenCharacters()
        {
            TIDRF idrf = OnePage();
            Draw(idrf, Stage(100, 100, "Document", "Quarterly invoice approval"));
            FlowChartGraphicalItem narrow = Stage(400, 100, "Document", "Approvals");
            narrow.Width = 100;
            Draw(idrf, narrow);

            Assert.Contains(Words(idrf), w => w.Text == "Quarterly ...");
            Assert.Contains(Words(idrf), w => w.Text == "Approvals");
            Assert.Contains("hint:Quarterly invoice approval\r\n:end:90", Anchors(idrf));
        }

        [Fact]
        public void StageWithoutFileOrActionListsIsStillDrawn()
        {
            TIDRF idrf = OnePage();
            FlowChartGraphicalItem stage = Stage(100, 100, "Document", "Empty");
            stage.FilesList = null;
            stage.Actions = null;

            Draw(idrf, stage);

            Assert.Contains(Words(idrf), w => w.Text == "Empty");
            using (Bitmap picture = Picture(idrf))
                AssertPixel(Color.FromArgb(90, 90, 90), picture, 283, 150);
        }

        [Fact]
        public void MakeUsersHintListsUsersSitesRolesAndTeamsAndDrawStageFallsBackToNoUsers()
        {
            FlowChartGraphicsClass chart = new FlowChartGraphicsClass();
            FlowChartGraphicalItem stage = Stage(100, 100, "Document", "People");
            stage.Teams.Add("north");
            stage.Users.AddRange(new[] { "alice", "bob" });
            stage.Sites = null;

            Assert.Equal("Users|                        \r\nalice\r\nbob\r\n\r\nTeams|\r\nnorth\r\n\r\n", chart.MakeUsersHint(stage).ToString());

            FlowChartGraphicalItem nobody = Stage(100, 100, "Document", "Nobody");
            Assert.Equal("", chart.MakeUsersHint(nobody).ToString());
            TIDRF idrf = OnePage();
            Draw(idrf, nobody);
            Assert.Contains("users:No users found ...\r\n:end:90", Anchors(idrf));
        }

        [Fact]
        public void SimulatingAddsTheStageHistoryAndListsLinkedActionsOfInactiveStagesInGrey()
        {
            foreach (bool simulating in new[] { false, true })
            {
                TIDRF idrf = OnePage();
                FlowChartGraphicalItem stage = Stage(100, 100, "Reviewer", "Review");
                stage.FilesHistory.Add("started by bob");
                stage.Actions.AddRange(new[] { Action("approve", 2), Action("create", 0), Action("edit", 2) });
                stage.ActiveActions.AddRange(stage.Actions);

                Draw(idrf, stage, simulating);

                List<TWord> words = Words(idrf);
                Assert.DoesNotContain(words, w => w.Text == "Create" || w.Text == "Bearbeiten");
                Assert.DoesNotContain(Anchors(idrf), a => a.Contains("action:") || a.Contains("revision:"));
                if (simulating)
                {
                    Assert.Contains("hint:Review\r\nStage History |  \r\n\r\nstarted by bob\r\n\r\n:end:90", Anchors(idrf));
                    Assert.Equal(Color.Gray, words.Single(w => w.Text == "Approve").FontColour);
                }
                else
                {
                    Assert.Contains("hint:Review\r\n:end:90", Anchors(idrf));
                    Assert.DoesNotContain(words, w => w.Text == "Approve");
                }
            }
        }
    }
}

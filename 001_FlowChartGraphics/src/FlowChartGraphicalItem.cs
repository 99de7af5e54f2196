using System.Collections.Generic;

namespace FlowChartGraphics
{
    #region FlowChartGraphicalItem

    /// <summary>
    /// A stage or an operator of a workflow chart, as FlowChartGraphicsClass draws it: its box on
    /// the page, its texts, its files and actions, and the items whose arrows lead to it.
    /// </summary>
    public class FlowChartGraphicalItem
    {
        #region Position and size

        /// <summary>
        /// Left edge of the item on the page.
        /// </summary>
        public int Left { get; set; }

        /// <summary>
        /// Top edge of the item on the page.
        /// </summary>
        public int Top { get; set; }

        /// <summary>
        /// Width of the item. For an operator the drawn symbol takes the operator width
        /// handed to DrawOperator; Width is then used for the arrow ends.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Height of the item. DrawStage raises it to fit the rows it wrote.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// How many units of the item's right edge, counted up from its bottom, the captions of
        /// the arrows leaving it already take. Each captioned arrow raises it by 17.
        /// </summary>
        public int drawedarrowscount { get; set; }

        #endregion

        #region Names and texts

        /// <summary>
        /// Kind of the item ("Document", "MultiDocument", "Approver", "Action", "Export",
        /// "Reviewer", "Administrator", "Observer", ...); it chooses the colours.
        /// </summary>
        public string ItemName { get; set; }

        /// <summary>
        /// Name of the stage, written in the header of its box.
        /// </summary>
        public string stagename { get; set; }

        /// <summary>
        /// Kind of an operator ("Join", "And", "Or", "Split", "Ok", "Fail").
        /// </summary>
        public string Actionstring { get; set; }

        /// <summary>
        /// Message written under the files of the stage; null writes none.
        /// </summary>
        public string custommessage { get; set; }

        /// <summary>
        /// Caption of the arrow from each item of ConectedSquares, at the same index; it is
        /// written beside that item's right edge.
        /// </summary>
        public List<string> Captions { get; set; } = new List<string>();

        /// <summary>
        /// History entries of the stage, listed in its name hint while simulating.
        /// </summary>
        public List<string> FilesHistory { get; set; } = new List<string>();

        #endregion

        #region Files and actions

        /// <summary>
        /// Files (documents) of the stage, one row each.
        /// </summary>
        public List<FlowChartFile> FilesList { get; set; } = new List<FlowChartFile>();

        /// <summary>
        /// EntryPointIds of the files an active stage works on; an active stage lists only
        /// these files.
        /// </summary>
        public List<int> AffectedDocuments { get; set; } = new List<int>();

        /// <summary>
        /// All actions of the stage; when it is empty, no action is listed.
        /// </summary>
        public List<FlowChartAction> Actions { get; set; } = new List<FlowChartAction>();

        /// <summary>
        /// Actions listed in the stage's box; the edit and reject ones give the captions of the
        /// per-file Edit and Reject links.
        /// </summary>
        public List<FlowChartAction> ActiveActions { get; set; } = new List<FlowChartAction>();

        #endregion

        #region Participants

        /// <summary>
        /// Users of the stage, listed in the users hint.
        /// </summary>
        public List<string> Users { get; set; } = new List<string>();

        /// <summary>
        /// Roles of the stage, listed in the users hint.
        /// </summary>
        public List<string> Roles { get; set; } = new List<string>();

        /// <summary>
        /// Sites of the stage, listed in the users hint.
        /// </summary>
        public List<string> Sites { get; set; } = new List<string>();

        /// <summary>
        /// Teams of the stage, listed in the users hint.
        /// </summary>
        public List<string> Teams { get; set; } = new List<string>();

        #endregion

        #region Links

        /// <summary>
        /// Items whose arrows lead to this one: an arrow from each, in that item's colour and
        /// with the caption of the same index in Captions, ends with its head on this item.
        /// </summary>
        public List<FlowChartGraphicalItem> ConectedSquares { get; set; } = new List<FlowChartGraphicalItem>();

        /// <summary>
        /// Items that reject back to this one; a "Reject" arrow is drawn from each.
        /// </summary>
        public List<FlowChartGraphicalItem> RejectedSquares { get; set; } = new List<FlowChartGraphicalItem>();

        #endregion

        #region Flags

        /// <summary>
        /// ID of the stage, shown after "ID:" and put into the action anchors.
        /// </summary>
        public int ExecutingStage { get; set; }

        /// <summary>
        /// True for an operator, false for a stage.
        /// </summary>
        public bool Operator { get; set; }

        /// <summary>
        /// True while the stage is the one being executed.
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// True when the stage has already been edited; an "edit" arrow from it is then not drawn
        /// as active.
        /// </summary>
        public bool Edited { get; set; }

        /// <summary>
        /// Offer an Edit link on each file of the active stage.
        /// </summary>
        public bool ShowEdit { get; set; }

        /// <summary>
        /// Offer a Reject link on each file of the active stage.
        /// </summary>
        public bool ShowReject { get; set; }

        #endregion
    }

    #endregion

    #region FlowChartFile

    /// <summary>
    /// A file (document) listed in a stage of a workflow chart.
    /// </summary>
    public class FlowChartFile
    {
        /// <summary>
        /// File name as shown in the stage.
        /// </summary>
        public string filename { get; set; }

        /// <summary>
        /// ID of the file, put into its Edit and Reject anchors.
        /// </summary>
        public int fileid { get; set; }

        /// <summary>
        /// Entry point of the document; matched against AffectedDocuments of the stage.
        /// </summary>
        public int EntryPointId { get; set; }

        /// <summary>
        /// History entries of the file, listed in its hint.
        /// </summary>
        public List<string> FileHistory { get; set; } = new List<string>();

        /// <summary>
        /// The file carries a new revision; it is marked with "*".
        /// </summary>
        public bool NewRevision { get; set; }

        /// <summary>
        /// The file was rejected; it is not listed.
        /// </summary>
        public bool rejected { get; set; }

        /// <summary>
        /// False hides the file.
        /// </summary>
        public bool Visible { get; set; } = true;
    }

    #endregion
}

namespace FlowChartGraphics
{
    #region FlowChartAction

    /// <summary>
    /// An action of a workflow stage, listed in the stage's box as a clickable line.
    /// </summary>
    public class FlowChartAction
    {
        /// <summary>
        /// Kind of the action ("create", "add", "approve", "edit", "reject", ...), matched
        /// without regard to case. Must not be null.
        /// </summary>
        public string ActionName { get; set; }

        /// <summary>
        /// Caption shown for the action; null or empty shows the translated default.
        /// </summary>
        public string ActionCaption { get; set; }

        /// <summary>
        /// Index of the action, put into its anchor.
        /// </summary>
        public int ActionIndex { get; set; }

        /// <summary>
        /// Index of the link the action follows; 0 means none.
        /// </summary>
        public int ActionLinkIndex { get; set; }

        /// <summary>
        /// The stage that executes the action, put into its anchor.
        /// </summary>
        public int Executor { get; set; }
    }

    #endregion
}

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// One pending link noted while a binary IDRF is parsed: the element that asks for a
    /// reference (Requester) and the property tag the reference goes to (Identifier). The
    /// processor keeps these per required element name and resolves them once every element is
    /// restored (see IDRFBinaryProcessor.AddLinkToEnroll).
    /// </summary>
    public class LinkEnrollmentInfo
    {
        private readonly string m_requester;
        private readonly int m_identifier;

        /// <param name="Requester">The name of the element requesting the required element.</param>
        /// <param name="Identifier">The binary tag of the requester's property that receives the
        /// required element (e.g. 0x14D00000, a keyword's upper anchor).</param>
        public LinkEnrollmentInfo(string Requester, int Identifier)
        {
            m_requester = Requester;
            m_identifier = Identifier;
        }

        /// <summary>
        /// The name of the element requesting the required element.
        /// </summary>
        public string Requester { get { return m_requester; } }

        /// <summary>
        /// The binary tag of the requester's property that receives the required element.
        /// </summary>
        public int Identifier { get { return m_identifier; } }

        public override string ToString()
        {
            return m_requester + " (0x" + m_identifier.ToString("X8") + ")";
        }
    }
}

using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using BRIMEVEL.General;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Validates one XML image against one XSD image; results and counts accumulate until
    /// ResetObjectState is called.
    /// </summary>
    public class Validator
    {
        MemoryStream m_xsd, m_xml;
        List<string> m_results;
        /// <summary>
        /// Counters are only cleared by ResetObjectState, so repeated ValidateXML calls on the same
        /// object add to them.
        /// </summary>
        int m_errorCount = 0, m_warningCount = 0;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public Validator()
        {
            m_results = new List<string>();
        }

        /// <summary>
        /// List of results from the validator
        /// </summary>
        public List<string> Results 
        {
            get { return m_results; }
        }

        /// <summary>
        /// Number of error returned from the parser.
        /// Errors are the faults that do not allow the parser
        /// to successfully read and decode the information
        /// </summary>
        public int ErrorCount 
        {
            get { return m_errorCount; }
        }

        /// <summary>
        /// Number of warnings returned from the parser.
        /// Warnings can exist whithout belong the XML malformed, but
        /// may be important to be examinated by the programmer
        /// </summary>
        public int WarningCount
        {
            get { return m_warningCount; }
        }

        /// <summary>
        /// Total number of the the results returned from the parser.
        /// </summary>
        public int TotalCount
        {
            get { return m_errorCount + m_warningCount; }
        }

        /// <summary>
        /// Load the XSD schema file from string Path. This file is responsible
        /// to provide the structural information that the parsed XML (loaded with
        /// the LoadXML(...) function) to comply with.
        /// </summary>
        /// <param name="XSDFilePath">Path (including name and extern) for the XSD file</param>
        public void LoadXSD(string XSDFilePath)
        {
            m_xsd = LoadFromPath(XSDFilePath);
        }

        /// <summary>
        /// Load the XSD Schema from a MemoryStream buffer.
        /// </summary>
        /// <param name="XSDMeoryStream">Any valid MemoryStream buffer</param>
        public void LoadXSD(MemoryStream XSDMeoryStream)
        {
            // Copies the caller's bytes, so later changes to the caller's stream do not affect
            // validation.
            m_xsd = new MemoryStream(XSDMeoryStream.ToArray());
        }

        /// <summary>
        /// Load the XSD Schema from a Binary array of bytes.
        /// </summary>
        /// <param name="XSDByteBuffer">Any valid Buffer with bytes</param>
        public void LoadXSD(byte[] XSDByteBuffer)
        {
            // This wraps the caller's array without copying it; changing the array afterwards
            // changes what is validated.
            m_xsd = new MemoryStream(XSDByteBuffer);
        }

        /// <summary>
        /// Load the XML from string Path. This file is erified under the structural
        /// cover provided by the XSD file (LoadXSD(...)) functions. 
        /// </summary>
        /// <param name="XMLFilePath">Path (including name and extern) for the XML file</param>
        public void LoadXML(string XMLFilePath)
        {
            m_xml = LoadFromPath(XMLFilePath);
        }

        /// <summary>
        /// Load the XML Schema from a MemoryStream buffer.
        /// </summary>
        /// <param name="XMLMemoryStream">Any valid MemoryStream buffer</param>
        public void LoadXML(MemoryStream XMLMemoryStream)
        {
            m_xml = new MemoryStream(XMLMemoryStream.ToArray());
        }

        /// <summary>
        /// Load the XML Schema from a Binary array of bytes.
        /// </summary>
        /// <param name="XMLByteBuffer">Any valid Buffer with bytes</param>
        public void LoadXML(byte[] XMLByteBuffer)
        {
            // Same as the XSD overload: the caller's array is wrapped, not copied.
            m_xml = new MemoryStream(XMLByteBuffer);
        }

        /// <summary>
        /// Will provided the XML and XSD images were properly loaded, will validate
        /// them according to the W3C definition rules.
        /// </summary>
        /// <returns>True if no fault have been found on the XML file.</returns>
        public bool ValidateXML()
        {
            // Both images must be loaded before validating; each missing combination has its own
            // message.
            if (m_xml == null && m_xsd == null)
                throw new IDRFException("The XSD and XML images were not provided (use the LoadXSD(...) and LoadXML(...) functions).");
            else if (m_xsd == null)
                throw new IDRFException("The XSD image was not provided (use the LoadXSD(...) function).");
            else if (m_xml == null)
                throw new IDRFException("The XML image was not provided (use the LoadXML(...) function).");

            // The XML stream position is not reset, so a second call on the same loaded image
            // reads from where the first one stopped.
            XmlTextReader txtReader = new XmlTextReader(m_xml);
            XmlValidatingReader valReader = new XmlValidatingReader(txtReader);
            // With a resolver that fetches nothing, external entities and referenced resources are
            // not fetched while reading (a null resolver makes Mono drop the schemas).
            valReader.XmlResolver = new NoFetchResolver();
            valReader.ValidationType = ValidationType.Schema;
            // A schema read problem goes to XSDOpenEventHandler, which throws, so validation never
            // starts against a broken schema.
            m_xsd.Position = 0;
            valReader.Schemas.Add(XmlSchema.Read(m_xsd, XSDOpenEventHandler));
            valReader.ValidationEventHandler += new ValidationEventHandler(XMLValidationEventHandler);
            XmlDocument xmlDoc = new XmlDocument();
            // Loading the document drives the reader through the whole input; each validation
            // fault reaches XMLValidationEventHandler instead of stopping the load.
            xmlDoc.Load(valReader);

            // Warnings also make this false, because any entry in the results list counts.
            return m_results.Count == 0 ? true : false;
        }

        /// <summary>
        /// Clean any reference and/or allocation caused by the functions
        /// of that object and reset it for a future use
        /// </summary>
        public void ResetObjectState()
        {
            // Drops both images and starts a new results list, so a list taken from Results
            // earlier keeps its old entries.
            m_xsd = m_xml = null;
            m_errorCount = m_warningCount = 0;
            m_results = new List<string>();
        }

        /// <summary>
        /// Load the memory stream from a path destination
        /// </summary>
        /// <param name="Path">Path to the file that will be loaded</param>
        /// <returns>Memory stream containing the image of the file loaded</returns>
        private MemoryStream LoadFromPath(string Path)
        {
            try
            {
                using (FileStream fs = new FileStream(Path, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader br = new BinaryReader(fs);
                    // The cast to int limits files to int.MaxValue bytes.
                    MemoryStream ms = new MemoryStream(br.ReadBytes((int)fs.Length));
                    br.Close();
                    return ms;
                }
            }
            catch (IOException ex) { throw new IDRFException(ex.Message); }
        }

        /// <summary>
        /// Event handler invoked every time that the parser finds a structural
        /// fault on the XML file (or, brights, some warnings)
        /// </summary>
        /// <param name="sender">The caller of the event handler</param>
        /// <param name="e">The information associated with the event</param>
        private void XMLValidationEventHandler(object sender, ValidationEventArgs e)
        {
            switch (e.Severity)
            {
                case XmlSeverityType.Error: m_results.Add(string.Format("Error: {0}", e.Message)); m_errorCount++; break;
                // The warning text has no colon after the label, unlike the error text.
                case XmlSeverityType.Warning : m_results.Add(string.Format("Warning {0}", e.Message)); m_warningCount++; break;
            }
        }

        /// <summary>
        /// Resolves every external resource to empty content.
        /// </summary>
        private class NoFetchResolver : XmlUrlResolver
        {
            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            {
                return new MemoryStream();
            }
        }

        /// <summary>
        /// Event handler invoked when an error occurs trying to open or
        /// read the XSD schema that will validate de XML image.
        /// This handler is different from XMLValidationEventHandler because
        /// it throws an exception instead just returning the error, that in 
        /// this case is not possible to resume operation
        /// </summary>
        /// <param name="sender">The caller of the event handler</param>
        /// <param name="e">The information associated with the event</param>
        private void XSDOpenEventHandler(object sender, ValidationEventArgs e)
        {
            // Throwing from the handler stops XmlSchema.Read, since a faulty schema cannot be used
            // to validate.
            throw new IDRFException(e.Message);
        }
    }
}

using System;
using System.Linq;
using BRIMEVEL.General;
using System.IO;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Interface for parser class.
    /// All components capable of parsing document using exstracting the IDRF, shall implement this interface.
    /// </summary>
    public interface IParser
    {
        /// <summary>
        /// Whatever table extraction should be enabled or disabled.
        /// Default setting: true, unless parser explictly state otherwise
        /// </summary>
        bool AllowExtractTables { get; set; }
        /// <summary>
        /// Whatever image extraction should be enabled or disabled.
        /// Default setting: true, unless parser explictly state otherwise.
        /// </summary>
        bool AllowExtractImages { get; set; }
        /// <summary>
        /// Whatever column extraction shall be enabled or disabled.
        /// Default setting: true, unless parser explictly state otherwise.
        /// </summary>
        bool AllowExtractColumns { get; set; }
        /// <summary>
        /// Whatever screenshots generation should be made after the parsing process is complete.
        /// Default setting: true, unless the configuration disable this function.
        /// </summary>
        bool AllowGenerateScreenshots { get; set; }

        /// <summary>
        /// Serves for fine tunning when required when making a processing.
        /// Default setting: true (unless configured otherwise / or override specifies explictly that the setting is false )
        /// </summary>
        bool AllowHeruistics { get; set; }

        /// <summary>
        /// Parse the given document. Output a new IDRF Object.
        /// </summary>
        TIDRF ParseDocument(MemoryStream DocumentStream, String FilaName);
        /// <summary>
        /// The byte-array and path overloads behave like the stream overload above.
        /// </summary>
        TIDRF ParseDocument(byte[] DocumentBuffer, String FileName);
        /// <summary>
        /// ReadToMemory chooses whether the file is loaded fully before parsing.
        /// </summary>
        TIDRF ParseDocument(String Path, bool ReadToMemory);

        /// <summary>
        /// Parse the given document and assign it to the specified IDRF.
        /// If IDRF already has an a file assigned - continue processing from last extraction.
        /// Otherwise - overwrite.
        /// </summary>
        void ParseDocument(MemoryStream DocumentStream, String FilaName, TIDRF IDRF);
        /// <summary>
        /// The byte-array and path overloads follow the continue-or-overwrite rule above.
        /// </summary>
        void ParseDocument(byte[] DocumentBuffer, String FileName, TIDRF IDRF);
        /// <summary>
        /// ReadToMemory chooses whether the file is loaded fully before parsing.
        /// </summary>
        void ParseDocument(String Path, bool ReadToMemory, TIDRF IDRF);

        /// <summary>
        /// Sets or gets the temoporary directory for use by the parser.
        /// Default value = ApplicationSettings.TempPath
        /// </summary>
        String TemporaryDirectory { get; set; }

        /// <summary>
        /// Cancels the current event.
        /// Notice - this method will return before the event is complete!
        /// In order to blocking operations use ThreadExecutor.Abort
        /// </summary>
        void CancelEvents();

        /// <summary>
        /// Returns the last error occurred. If no error occurred, returns 0.
        /// </summary>
        int GetLastError { get; }


        #region Delegates
        /// <summary>
        /// Console, progress and status events let a user interface follow parsing; subscribers run
        /// on the parser's thread.
        /// </summary>
        event BRIMEVEL.General.SendToConsole GetConsoleMessage;
        event BRIMEVEL.General.SendToProgressBar GetProgressMessage;
        event BRIMEVEL.General.SendToStatusLabel GetStatusMessage;
        #endregion

        /// <summary>
        /// Checks a file extension before any ParseDocument call.
        /// </summary>
        bool IsFormatSupported(string ext);
        /// <summary>
        /// Attach the configuration before parsing, since the Allow defaults may come from it.
        /// </summary>
        void AttachConfiguration(TIDRFProcessorConfiguration Configuration);
    }
}

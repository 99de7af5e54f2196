// STAND-IN: replaces SupportingWebServices.UtilityWS (the utility web service proxy: the
// SystemObject kinds and UtilityService.GetObjectNameById), which can't be had. Instead of asking
// a server it answers from a table of system objects that the caller loads with
// LoadSystemObjects; the table is empty until then. No network.
//
// Table format (UTF-8 text, one system object per line, fields separated by a tab):
//     <kind> TAB <id> TAB <name>
// <kind> is a SystemObject name (FileType, Workflow; case ignored), <id> a decimal integer, and
// <name> the rest of the line. Empty lines and lines starting with '#' are ignored; a later line
// with the same kind and id replaces an earlier one. Example:
//     # kind	id	name
//     FileType	12	Invoice
//     Workflow	3	Accounts payable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SupportingWebServices.UtilityWS
{
    /// <summary>
    /// The kinds of system objects the utility service names.
    /// </summary>
    public enum SystemObject
    {
        FileType,
        Workflow
    }

    /// <summary>
    /// Answers the names of system objects by kind and id from the loaded table.
    /// </summary>
    public class UtilityService
    {
        private readonly object m_lock = new object();
        private Dictionary<KeyValuePair<SystemObject, int>, string> m_table =
            new Dictionary<KeyValuePair<SystemObject, int>, string>();

        /// <summary>
        /// The name of the system object of the given kind and id, or null when the table holds
        /// no such object (as the service answers for an unknown id).
        /// </summary>
        public string GetObjectNameById(int id, SystemObject objectType)
        {
            string name;
            lock (m_lock)
                return m_table.TryGetValue(new KeyValuePair<SystemObject, int>(objectType, id), out name) ? name : null;
        }

        /// <summary>
        /// Replaces the table with the one in the given file (format at the top of this file).
        /// </summary>
        public void LoadSystemObjects(string FilePath)
        {
            using (StreamReader reader = new StreamReader(FilePath, Encoding.UTF8))
                LoadSystemObjects(reader);
        }

        /// <summary>
        /// Replaces the table with the one read from Reader (format at the top of this file). A
        /// malformed line throws FormatException and leaves the previous table in place.
        /// </summary>
        public void LoadSystemObjects(TextReader Reader)
        {
            Dictionary<KeyValuePair<SystemObject, int>, string> table =
                new Dictionary<KeyValuePair<SystemObject, int>, string>();
            string line;
            for (int lineNumber = 1; (line = Reader.ReadLine()) != null; lineNumber++)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;
                string[] parts = line.Split(new char[] { '\t' }, 3);
                SystemObject kind;
                int id;
                if (parts.Length != 3 ||
                    !Enum.TryParse(parts[0].Trim(), true, out kind) || !Enum.IsDefined(typeof(SystemObject), kind) ||
                    !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    throw new FormatException("System objects table, line " + lineNumber +
                        ": expected \"<kind>\\t<id>\\t<name>\", found \"" + line + "\".");
                table[new KeyValuePair<SystemObject, int>(kind, id)] = parts[2];
            }
            lock (m_lock)
                m_table = table;
        }
    }
}

/*
 * Keeps an ordered list of ModifiedCommands describing changes to a table's geometry. It exposes
 * the list through a hand-written enumerator and as a list of strings, and turns it into and out
 * of tagged byte buffers. ToArray writes each command as three consecutive elements (command,
 * first argument, second argument) after an ElementWriter header. FromArray reads them back in
 * that same order, accepting both an older integer form and a float form of the second argument.
 * Add, Clone and the enumerator all work on the Actions list, which can be replaced through its
 * setter.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Collection of actions carried to modify the shape of a table.
    /// This can be inserting or deleting rows.
    /// </summary>
    [Serializable]
    public class TModifications : IEnumerable
    {
        // Private class to enumerate items of modified commands
        private class ModifiedEnumerator : IEnumerator
        {
            /// <summary>
            /// position starts at -1, so the first MoveNext moves to index 0.
            /// </summary>
            private TModifications _modified; int position = -1;

            public ModifiedEnumerator(TModifications modified)
            {
                _modified = modified;
            }

            #region IEnumerator Members

            public bool MoveNext()
            {
                // The count is read on every call, so items appended during enumeration are also
                // visited.
                if (position < _modified.Actions.Count - 1)
                {
                    position++; return true;
                }
                else return false;
            }

            public void Reset()
            {
                position = -1;
            }

            public object Current
            {
                // This reads the live Actions list each time, so replacing the list through the
                // setter changes what Current returns.
                get { return _modified.Actions[position]; }
            }

            #endregion
        }

        private List<ModifiedCommands> _actions;

        // Property to get all enqued modified commands
        public List<ModifiedCommands> Actions
        {
            get { return _actions; }
            set { _actions = value; }
        }

        /// <summary>
        /// Each entry is ModifiedCommands.ToString: the command, the first argument and the second
        /// argument, separated by spaces.
        /// </summary>
        public string[] ActionsList
        {
            get
            {
                string[] result = new string[_actions.Count];

                for (int count = 0; count < _actions.Count; count++)
                    result[count] = _actions[count].ToString();

                return result;
            }
        }

        /// <summary>
        /// Default TModifications constructor
        /// </summary>
        public TModifications()
        {
            _actions = new List<ModifiedCommands>();
        }

        // Adds a single action
        public void Add(ModifiedCommands action)
        {
            // The setter can leave the list null, so Add recreates it before appending.
            if (_actions == null)
                _actions = new List<ModifiedCommands>();
            _actions.Add(action);
        }

        // Adds a list of actions
        public void Add(TModifications actions)
        {
            if (_actions == null)
                _actions = new List<ModifiedCommands>();
            // This goes through the other collection's enumerator, so commands are appended in
            // their original order.
            foreach (ModifiedCommands command in actions)
                _actions.Add(command);
        }

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return new ModifiedEnumerator(this);
        }

        #endregion

        /// <summary>
        /// Clones the TModification structute
        /// </summary>
        public object Clone()
        {
            // A new list is made, so adding to the clone does not change this instance.
            // ModifiedCommands is a struct, so each element is copied by value.
            List<ModifiedCommands> l = new List<ModifiedCommands>();
            l.AddRange(this._actions);
            TModifications tm = new TModifications();
            tm.Actions = l;
            return tm;
        }

        #region serialization / deserialization

        public byte[] ToArray()
        {
            ElementWriter ew = new ElementWriter();

            // Each command yields three 4-byte arrays, kept in order. Length sums their sizes plus
            // one control block per element. For example, two commands give six elements, so
            // Length is 6 × (4 + MandatoryControlBlockLength).
            List<byte[]> Command_args = new List<byte[]>();
            int Length = 0;

            foreach (ModifiedCommands modcom in _actions)
            {
                byte[] cmd = BitConverter.GetBytes((int)modcom.Command);
                Command_args.Add(cmd);
                Length += cmd.Length + ElementWriter.MandatoryControlBlockLength;

                byte[] arg1 = BitConverter.GetBytes(modcom.Argument1);
                Command_args.Add(arg1);
                Length += arg1.Length + ElementWriter.MandatoryControlBlockLength;

                byte[] arg2 = BitConverter.GetBytes(modcom.Argument2);
                Command_args.Add(arg2);
                Length += arg2.Length + ElementWriter.MandatoryControlBlockLength;
            }

            // With no actions, Length is 0 and only the header is written. FromArray turns that
            // back into an empty collection, not null.
            byte[] buffer = ew.AllocateMemory(Length, 0);
            ew.SetRunningOffset(0);

            ew.WriteHeader(buffer, (int)TElementTag.ModifiedCommands_Header, Length, 0, 0, 0);

            ew.SetRunningOffset(ElementWriter.CWDHeaderLength);

            // The loop steps three arrays at a time. Commands always use the _Double tag, so the
            // float second argument is written as its own bits.
            for (int count = 0; count < Command_args.Count; count += 3)
            {
                ew.WriteDataElement(Command_args[count], buffer, (int)TElementTag.ModifiedCommands_Command_Double);
                ew.WriteDataElement(Command_args[count + 1], buffer, (int)TElementTag.ModifiedCommands_Argument1);
                ew.WriteDataElement(Command_args[count + 2], buffer, (int)TElementTag.ModifiedCommands_Argument2);
            }

            return buffer;
        }
        internal static TModifications FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            // This overload parses the whole buffer, starting at offset 0.
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }
        internal static TModifications FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            if (Buffer == null || Count < ElementWriter.CWDHeaderLength || BitConverter.ToInt32(Buffer, Start) != (int)TElementTag.ModifiedCommands_Header)
                return null;

            // Only the data length from the header is used. Its end is clamped to the buffer in
            // long arithmetic, so a huge length cannot wrap.
            int length = BitConverter.ToInt32(Buffer, Start + ElementWriter.TagLength);

            if (length < 0)
                return null;

            int ActionEndPos = (int)Math.Min((long)Start + ElementWriter.CWDHeaderLength + length, Buffer.Length);

            List<ModifiedCommands> actions = new List<ModifiedCommands>();

            int currPos = Start + ElementWriter.CWDHeaderLength;
            int length2 = 0;

            while (currPos < ActionEndPos)
            {
                length2 = 0;
                int currTag = BitConverter.ToInt32(Buffer, currPos);
                bool exitflag = false;
                switch (currTag)
                {
                    /// if currTag is 0 then exit
                    case (int)TElementTag.EndOfDocument:
                        {

                            exitflag = true;
                            break;
                        }
                    /// Modified commnad                        
                    case (int)TElementTag.ModifiedCommands_Command:
                        {
                            TableCommands? Command = null;
                            int? arg1 = null;
                            float? arg2 = null;

                            // This is the older form, in which the second argument is stored as an
                            // int and widened to float.
                            length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                            if (length2 != 0 && ElementFits(Buffer, currPos, length2))
                            {
                                int command = BitConverter.ToInt32(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                                // An undefined command value skips only this element. Its argument
                                // elements are then met by the loop as unknown tags and skipped by
                                // their length.
                                if (Enum.IsDefined(typeof(TableCommands), command))
                                {
                                    Command = (TableCommands)command; // cmd is valid

                                    // After a valid command, the next element is read as the first
                                    // argument without checking its tag. The three elements must
                                    // therefore appear in command, argument1, argument2 order.
                                    currPos += length2 + ElementWriter.MandatoryControlBlockLength;

                                    length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                                    if (length2 != 0 && ElementFits(Buffer, currPos, length2))
                                    {
                                        arg1 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);

                                        currPos += length2 + ElementWriter.MandatoryControlBlockLength;

                                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                                        if (length2 != 0)
                                            arg2 = Convert.ToSingle(BitConverter.ToInt32(Buffer, currPos
                                                + ElementWriter.MandatoryControlBlockLength));

                                        // The position is left on the second-argument element. The
                                        // common step after the switch checks it and moves past
                                        // it.
                                        actions.Add(new ModifiedCommands(Command.Value, arg1.Value, arg2.Value));
                                    } // arg2
                                } // Command
                            } // length2
                            break;
                        }
                    // This is the form ToArray writes: the same as the integer form, except the
                    // second argument is read as float bits.
                    case (int)TElementTag.ModifiedCommands_Command_Double:
                        {
                            TableCommands? Command = null;
                            int? arg1 = null;
                            float? arg2 = null;

                            length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                            if (length2 != 0 && ElementFits(Buffer, currPos, length2))
                            {
                                int command = BitConverter.ToInt32(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);
                                if (Enum.IsDefined(typeof(TableCommands), command))
                                {
                                    Command = (TableCommands)command; // cmd is valid

                                    currPos += length2 + ElementWriter.MandatoryControlBlockLength;

                                    length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                                    if (length2 != 0 && ElementFits(Buffer, currPos, length2))
                                    {
                                        arg1 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);

                                        currPos += length2 + ElementWriter.MandatoryControlBlockLength;

                                        length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                                        if (length2 != 0)
                                            arg2 = BitConverter.ToSingle(Buffer, currPos + ElementWriter.MandatoryControlBlockLength);

                                        actions.Add(new ModifiedCommands(Command.Value, arg1.Value, arg2.Value));
                                    } // arg2
                                } // Command
                            } // length2
                            break;
                        }
                    // unknown, skip
                    default:
                        {
                            // An unknown tag is skipped using its own length field.
                            length2 = BitConverter.ToInt32(Buffer, currPos + ElementWriter.TagLength);
                            break;
                        }
                }
                if (exitflag)
                {
                    break;
                }
                // A length that does not fit ends the parse with null instead of reading past the
                // buffer.
                if (!ElementFits(Buffer, currPos, length2))
                    return null;
                currPos += length2 + ElementWriter.MandatoryControlBlockLength;
            }

            TModifications tmods = new TModifications();
            tmods.Actions = actions;

            return tmods;
        }

        /// <summary>
        /// This is true when length is non-negative and the control block plus the data fit between
        /// pos and the buffer end. For example, with a 100-byte buffer and pos 80, any length up to
        /// 20 minus MandatoryControlBlockLength fits.
        /// </summary>
        private static bool ElementFits(byte[] buffer, int pos, int length)
        {
            return length >= 0 && length <= buffer.Length - pos - ElementWriter.MandatoryControlBlockLength;
        }

        #endregion

    }
}

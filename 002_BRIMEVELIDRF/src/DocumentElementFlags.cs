using System;
using System.Text;

using BRIMEVEL.COMMON.BinaryFormat;

namespace BRIMEVEL.IDRF {
   /// <summary>Element specific flags.</summary>
   [Serializable]
   public class TElementFlags : ISaveable {
      /// <summary>Link to the parent element.</summary>
      private IDocumentElement m_parent;
      /// <summary>Attribution that the object is deleted.</summary>
      private bool m_isDeleted;
      /// <summary>Attribution that the object is excluded.</summary>
      private bool m_isIgnorable;
      /// <summary>Attribution that the object has right-to-left writing direction.</summary>
      private bool m_isRTL;
      /// <summary>Attribution that the element is mandatory</summary>
      private bool m_isMandatory;
      /// <summary>Specifies if the the element was manually inserted into the document tree.</summary>
      private bool m_wasManuallyCreated;
      /// <summary>Functioning mode for which this element is created.</summary>
      private BRIMEVEL.General.FunctionalityModeEnum m_funcmode;

      /// <summary>Constructor initialize all field.</summary>
      /// <param name="Parent">Reference for the parent element.</param>
      public TElementFlags(IDocumentElement Parent)
      {
         // Parent may be null, as in FromArray; IsHeader and IsFooter then return false until
         // Parent is assigned.
         m_parent = Parent;
         m_isDeleted = false;
         m_isIgnorable = false;
         m_isRTL = false;
         m_isMandatory = false;
         m_wasManuallyCreated = false;
         m_funcmode = BRIMEVEL.General.FunctionalityModeEnum.Both;
      }

      /// <summary>Return TRUE if curren element is header.</summary>
      public bool IsHeader
      {
         get
         {
            // Any failure reaching the page or its header, such as a missing parent or page,
            // yields false rather than an exception.
            try
            {
               return (m_parent.Location.Top < m_parent.Parent.GetPage(m_parent.Location.StartPage).Header.Height);
            }
            catch (Exception)
            {
               return false;
            }
         }
      }
      /// <summary>Return TRUE if curren element is footer.</summary>
      public bool IsFooter
      {
         get
         {
            try
            {
               // The footer zone starts at page height minus footer height on the end page. With
               // height 1000 and footer 50, a bottom greater than 950 counts.
               return (m_parent.Location.Bottom >
                         m_parent.Parent.GetPage(m_parent.Location.EndPage).Height -
                         m_parent.Parent.GetPage(m_parent.Location.EndPage).Footer.Height);
            }
            catch (Exception)
            {
               return false;
            }
         }
      }
      /// <summary>Return TRUE if current element is a table.</summary>
      public bool IsTable
      {
         get
         {
            IDocumentElement ParentElement = m_parent.ParentElement;
            int MaxIter = 0;
            // Checks the direct parent and at most ten further ancestors; a table higher up is not
            // found.
            while (!(ParentElement is TTable) && (ParentElement != null) && MaxIter < 10)
            {
               ParentElement = ParentElement.ParentElement;
               MaxIter++;
            }
            return (ParentElement is TTable);
         }
      }
      /// <summary>Return TRUE if current element is a keyword.</summary>
      public bool IsKeyword
      {
         get
         {
            // A paragraph with a parent counts as a keyword when any of its words belongs to a
            // keyword; other elements check only their direct parent.
            if (m_parent.ParentElement != null && m_parent is TParagraph)
            {
               foreach (TWord currentWord in ((TParagraph)m_parent).Words)
               {
                  if (currentWord.ParentElement is TKeyword) return true;
               }
               return false;
            }
            else
               return ((m_parent.ParentElement != null) && (m_parent.ParentElement is TKeyword));
         }
      }
      /// <summary>
      /// This property which is used for checking if the element is deleted
      /// If so then it should be ignored for editing operation (if already
      /// dhibetcheck operation is done) in the document editor or else one can 
      /// set the property.
      /// </summary>
      public bool IsDeleted
      {
         get { return m_isDeleted; }
         set { m_isDeleted = value; }
      }
      /// <summary>
      /// This property is used temporally to check if the paragraphs is 
      /// ignorable for some spell checking operations.
      /// </summary>
      public bool IsIgnorable
      {
         get { return m_isIgnorable; }
         set { m_isIgnorable = value; }
      }
      /// <summary>
      /// Property, indicating that the object has right to left typing
      /// direction.
      /// </summary>
      public bool IsRTL
      {
         get { return m_isRTL; }
         set { m_isRTL = value; }
      }
      /// <summary>Indicates that the element is mandatory</summary>
      public bool IsMandatory
      {
         get { return m_isMandatory; }
         set { m_isMandatory = value; }
      }
      /// <summary>This attribute specifies if the element was manually inserted into the document
      /// tree (by the user, through the UI).</summary>
      public bool WasManuallyCreated
      {
         get { return m_wasManuallyCreated; }
         set { m_wasManuallyCreated = value; }
      }
      public BRIMEVEL.General.FunctionalityModeEnum FunctionalityMode
      {
         get { return m_funcmode; }
         set { m_funcmode = value; }
      }
      /// <summary>
      /// This property is used in Serializing method during loading.
      /// </summary>
      internal IDocumentElement Parent
      {
         get { return m_parent; }
         set { m_parent = value; }
      }

      #region ISaveable implementation
      /*!< @copydoc BRIMEVEL::COMMON::BinaryFormat::ISaveable::ToArray() */
      public byte[] ToArray()
      {
         ElementWriter mr = new ElementWriter();

         // Bit layout shared with FromArray: 0x1 deleted, 0x2 ignorable, 0x4 right-to-left, 0x8
         // mandatory, 0x10 manually created. A deleted right-to-left element stores 0x5.
         int tempVal = 0;
         tempVal |= (IsDeleted == true ? 0xFF : 0) & 0x1;
         tempVal |= (IsIgnorable == true ? 0xFF : 0) & 0x2;
         tempVal |= (IsRTL == true ? 0xFF : 0) & 0x4;
         tempVal |= (IsMandatory == true ? 0xFF : 0) & 0x8;
         tempVal |= (WasManuallyCreated == true ? 0xFF : 0) & 0x10;
         // Both values are written in BitConverter's machine byte order, which FromArray reads
         // back the same way.
         byte[] data1 = BitConverter.GetBytes(tempVal);
         byte[] data2 = BitConverter.GetBytes((int)m_funcmode);

         int len = mr.GetExpectedBufferLength(data1, data2);

         byte[] buffer = mr.AllocateMemory(len);

         mr.SetRunningOffset(0);
         // The header takes the first 20 bytes, and data elements follow at offset 20, where
         // FromArray starts scanning. The element tags here must match the cases in FromArray.
         mr.WriteHeader(buffer, 0x05000000, len, 0, 0, 0);
         mr.SetRunningOffset(20);
         mr.WriteDataElement(data1, buffer,
           0x05010000);
         mr.WriteDataElement(data2, buffer,
           0x05020000);

         return buffer;
      }
      #endregion

      #region Creation from array
      /// <summary>
      /// Constructs TElementFlags object from the buffer provided. The orignal format of the array is assumed described in ToArray() method description
      /// </summary>
      /// <param name="Buffer">Source buffer.</param>
      /// <param name="BinRes">Reference on the binary resources, where to search the object for when it found.</param>
      /// <returns>New TElementFlags instance filled with data in provided buffer.</returns>
      internal static TElementFlags FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
      {
         return FromArray(Buffer, BinRes, 0, Buffer.Length);
      }
      /// <summary>
      /// Constructs TElementFlags object from the buffer provided. The orignal format of the array is assumed described in ToArray() method description
      /// </summary>
      /// <param name="Buffer">Source buffer.</param>
      /// <param name="BinRes">Reference on the binary resources, where to search the object for when it found.</param>
      /// <param name="Start">Start position within buffer to begin from.</param>
      /// <param name="Count">Total maximum count of bytes to process.</param>
      /// <returns></returns>
      internal static TElementFlags FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
      {
         // Requires a full 20-byte header inside the buffer at Start plus the record tag; anything
         // else returns null.
         if (Buffer != null && Count >= 20 && Start >= 0 && Start <= Buffer.Length - 20 &&
             BitConverter.ToInt32(Buffer, Start) == 0x05000000)
         {
            // The data length is the stored record length, clipped to the bytes available after
            // the header within both Count and the buffer; a negative length gives 0. For example,
            // a record length of 100 with Count 60 leaves 40 bytes to scan.
            int Available = Math.Min(Count, Buffer.Length - Start) - 20;
            int RecordLen = BitConverter.ToInt32(Buffer, Start + 4);
            int DataLen = Start + 20 + Math.Max(0, Math.Min(RecordLen, Available));
            int? FlagsVal = null;
            int? FuncModeVal = null;
            // The loop is constrained by the end of the record data.
            int i = Start + 20;
            while (i < DataLen)
            {
               // Each element is a 4-byte tag, a 4-byte payload length, then the payload. A
               // truncated element, or a length running past the data, ends the scan.
               if (DataLen - i < 8)
                  break;
               int l = BitConverter.ToInt32(Buffer, i + 4);
               if (l < 0 || l > DataLen - i - 8)
                  break;
               switch (BitConverter.ToInt32(Buffer, i))
               {
                  // Tag 0 marks the end of the elements.
                  case 0:
                     i = DataLen;
                     continue;
                  case 0x05010000:
                     // Payloads shorter than 4 bytes are skipped; a repeated tag overwrites the
                     // earlier value.
                     if (l >= 4)
                        FlagsVal = BitConverter.ToInt32(Buffer, i + 8);
                     break;
                  case 0x05020000:
                     if (l >= 4)
                     {
                        int val = BitConverter.ToInt32(Buffer, i + 8);
                        // Mode values not defined in the enum are discarded. Unless a later
                        // element supplies a valid one, the record then loads as null.
                        if (Enum.IsDefined(typeof(BRIMEVEL.General.FunctionalityModeEnum), val))
                           FuncModeVal = val;
                     }
                     break;
                  // Unknown tags are stepped over by their length.
                  default:
                     break;
               }
               i += l + 8;
            }
            // Both elements are required; if either is missing the result is null. Flag bits above
            // 0x10 are ignored.
            if (FlagsVal.HasValue && FuncModeVal.HasValue)
            {
               // Parent is left null for the caller to set through Parent.
               TElementFlags returnval = new TElementFlags(null);
               returnval.IsDeleted = ((FlagsVal & 0x1) == 0x1) ? true : false;
               returnval.IsIgnorable = ((FlagsVal & 0x2) == 0x2) ? true : false;
               returnval.IsRTL = ((FlagsVal & 0x4) == 0x4) ? true : false;
               returnval.IsMandatory = ((FlagsVal & 0x8) == 0x8) ? true : false;
               returnval.WasManuallyCreated = ((FlagsVal & 0x10) == 0x10) ? true : false;
               returnval.FunctionalityMode = (BRIMEVEL.General.FunctionalityModeEnum)FuncModeVal.Value;
               return returnval;
            }
         }
         return null;
      }
      #endregion
   }
   #region Copied classes from RefineOperations
   /// <summary>
   /// Key/value document property, saved in the same header-plus-elements record format as
   /// TElementFlags.
   /// </summary>
   public class DocumentProperty : ISaveable
   {
      #region ctor: me
      public DocumentProperty(string key, string value)
      {
         Key = key;
         Value = value;
      }
      #endregion

      #region properties
      public string Key { get; private set; }
      public string Value { get; private set; }
      #endregion

      #region ISaveable
      /*!< @copydoc BRIMEVEL::COMMON::BinaryFormat::ISaveable::ToArray() */
      public byte[] ToArray()
      {
         ElementWriter mr = new ElementWriter();

         // Both strings are stored as UTF-16 bytes; null is written as an empty element.
         byte[] data1 = Encoding.Unicode.GetBytes(Key ?? string.Empty);
         byte[] data2 = Encoding.Unicode.GetBytes(Value ?? string.Empty);

         int len = mr.GetExpectedBufferLength(data1, data2);

         byte[] buffer = mr.AllocateMemory(len);

         mr.SetRunningOffset(0);
         mr.WriteHeader(buffer, 0x7FFF0000, len, 0, 0, 0);
         mr.SetRunningOffset(20);
         mr.WriteDataElement(data1, buffer,
           0x7FFF1000);
         mr.WriteDataElement(data2, buffer,
           0x7FFF2000);

         return buffer;
      }
      #endregion

      #region load from array
      /// <summary>
      /// Constructs DocumentProperty object from the buffer provided. The orignal format of the array is assumed described in ToArray() method description
      /// </summary>
      /// <param name="Buffer">Source buffer.</param>
      /// <param name="BinRes">Reference on the binary resources, where to search the object for when it found.</param>
      /// <returns>New DocumentProperty instance filled with data in provided buffer.</returns>
      internal static DocumentProperty FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
      {
         return FromArray(Buffer, BinRes, 0, Buffer.Length);
      }
      /// <summary>
      /// Constructs DocumentProperty object from the buffer provided. The orignal format of the array is assumed described in ToArray() method description
      /// </summary>
      /// <param name="Buffer">Source buffer.</param>
      /// <param name="BinRes">Reference on the binary resources, where to search the object for when it found.</param>
      /// <param name="Start">Start position within buffer to begin from.</param>
      /// <param name="Count">Total maximum count of bytes to process.</param>
      /// <returns></returns>
      internal static DocumentProperty FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
      {
         // Same header and bounds rules as TElementFlags.FromArray, under the property record tag.
         if (Buffer != null && Count >= 20 && Start >= 0 && Start <= Buffer.Length - 20 &&
             BitConverter.ToInt32(Buffer, Start) == 0x7FFF0000)
         {
            int Available = Math.Min(Count, Buffer.Length - Start) - 20;
            int RecordLen = BitConverter.ToInt32(Buffer, Start + 4);
            int DataLen = Start + 20 + Math.Max(0, Math.Min(RecordLen, Available));
            string Key = null;
            string Value = null;
            // The loop is constrained by the end of the record data.
            int i = Start + 20;
            while (i < DataLen)
            {
               if (DataLen - i < 8)
                  break;
               int l = BitConverter.ToInt32(Buffer, i + 4);
               if (l < 0 || l > DataLen - i - 8)
                  break;
               switch (BitConverter.ToInt32(Buffer, i))
               {
                  case 0:
                     i = DataLen;
                     continue;
                  case 0x7FFF1000:
                     // A zero-length element leaves the string null, so a property saved with an
                     // empty key or value loads back as null.
                     if (l != 0) Key = Encoding.Unicode.GetString(Buffer, i + 8, l);
                     break;
                  case 0x7FFF2000:
                     if (l != 0) Value = Encoding.Unicode.GetString(Buffer, i + 8, l);
                     break;
                  default:
                     break;
               }
               i += l + 8;
            }
            if (Key != null && Value != null)
               return new DocumentProperty(Key, Value);
         }
         return null;
      }
      #endregion
   }
   #endregion
}

/*
 * Holds the tuning values that steer how one table is detected and rebuilt, and converts them to
 * and from a tagged binary record. The constructor seeds the tuning values, and a strictness level
 * picks the column fill ratio, the table fill ratio and the minimum row count. Clone and FromArray
 * both start from a parameterless instance and then overwrite what they carry over. ToArray writes
 * a 20-byte header followed by key, size and data elements. FromArray dispatches on each element's
 * key, so element order does not matter, but the keys must match on both sides. A record missing
 * any core value yields null, while optional values fall back to constructor defaults.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using BRIMEVEL.COMMON.BinaryFormat;
using System.Reflection;

#endregion

namespace BRIMEVEL.IDRF
{
    /// <summary>
    /// Represents the reconstruction hints associated with a table
    /// </summary>
    [Serializable]
    public class TTableReconstructionHints : IReconstructionHints, ICloneable, ISaveable
    {
        #region Members

        #region AutoModeOnly

        //Serializable
        float m_MaxRowDistanceCoeff;
        /// <summary>
        /// Written by ToArray as one UTF-16 element per entry. An empty entry is written with zero
        /// length, and FromArray skips zero-length substring elements, so empty entries do not
        /// survive a round trip.
        /// </summary>
        string[] m_IgnorableSubStrings;
        /// <summary>
        /// Kept free of null and empty entries, because the only assignments in this class go
        /// through the FilteredSubStrings setter or the constructor's empty array.
        /// </summary>
        string[] m_FilteredSubStrings;
        /// <summary>
        /// Chosen by strictness: 1 for levels 0 and 1, and 3 for level 2 and any other level.
        /// FromArray requires this value.
        /// </summary>
        int m_MinRowsCount;
        /// <summary>
        /// Serialized under the TintMaxMergeRowsCount key, which FromArray maps back to this field.
        /// </summary>
        int m_MaxMergeAlignedRowsCount;
        /// <summary>
        /// Serialized under the TintMaxMergeWorstRowsCount key, which FromArray maps back to this
        /// field.
        /// </summary>
        int m_MaxMergeUnAlignedRowsCount;
        bool m_TableWithoutHeaderAllowed;
        /// <summary>
        /// Its five parts are written as separate float elements. FromArray accepts each part
        /// either as a float or, under the Tints, Tintl, Tintb, Tintr and Tintc keys, as an Int32
        /// converted to float.
        /// </summary>
        TTolerance m_Tolerance;
        /// <summary>
        /// Not assigned by the constructor, so it starts false. It is one of the values FromArray
        /// requires.
        /// </summary>
        bool m_IsMandatory;
        /// <summary>
        /// Defaults to 5.0 and is written as a float element.
        /// </summary>
        float m_TableBordersProcessorTolerance;
        /// <summary>
        /// Defaults to 0 and is written as an Int32 element. FromArray requires both of these
        /// borders values.
        /// </summary>
        int m_TableBordersProcessorThreshold;

        /// <summary>
        /// Added in version 0.8.4
        /// </summary>
        float m_MinimumColumnFillRatio;

        /// <summary>
        /// Added in version 0.8.8
        /// </summary>
        float m_MinimumTableFillRatio; 

        #endregion

        #region SemiAutoMode

        /// <summary>
        /// Added in version 0.8.8
        /// </summary>
        int m_SimilarMaxDistance;

        /// <summary>
        /// Added in version 0.8.12
        /// </summary>
        bool m_SearchSimilar;

        /// <summary>
        /// Added in version 0.8.8
        /// </summary>
        int m_MaxVerifiedColMergeCount;

        /// <summary>
        /// Added in version 0.8.8
        /// </summary>
        int m_MaxProblematicColMergeCount;

        /// <summary>
        /// Added in version 0.8.10
        /// </summary>
        int m_HeaderRowsCount;

        /// <summary>
        /// Added in version 0.8.14
        /// </summary>
        bool m_MaintainOriginalCells;

        #endregion

        #region Version 1.6.0

        /// <summary>
        /// Also passed to the borders processor when AvailableBorderColors collects the line colors
        /// at the table's location.
        /// </summary>
        bool m_HorizontallyBound;

        /// <summary>
        /// when true, allows rows to be merged when they probably belong together
        /// </summary>
        bool m_RowMergeAllowed;

        /// <summary>
        /// when true, allows the table to maintain a header with an in-consistent 
        /// content (actually, helps to discard false detection)
        /// </summary>
        bool m_HeaderApproximation; 

        #endregion

        /// <summary>
        /// Indicates the Version of this hint collection. Used in the unlikely case that a revision
        /// of this entity must occur.
        /// </summary>
        System.Version m_version;

        #region Version 1.6.1

        /// <summary>
        /// Whether to use an existing borders to deduce what to do in non-manual mode
        /// </summary>
        bool m_UseByBorderInAutomatic;

        /// <summary>
        /// Whether the color of borders should be locked
        /// </summary>
        bool m_LockBordersColor;

        /// <summary>
        /// Whether the column count should be locked
        /// </summary>
        bool m_LockByColCount;

        /// <summary>
        /// Whether the row count should be locked
        /// </summary>
        bool m_LockByRowCount;

        /// <summary>
        /// The color of border used for this table
        /// </summary>
        CustomColor m_BorderColor; 

        #endregion

        #region UI

		/// <summary>
		/// Not assigned by the constructor, so a new instance holds the enum's zero value. ToArray
		/// stores it as an Int32, and FromArray accepts only values the enum defines.
		/// </summary>
		TTableCreationMethod m_CreationMethod;
		/// <summary>
		/// Not assigned by the constructor. ToArray and Clone read its four sides directly.
		/// </summary>
		TCreationBoundaries m_CreationBoundaries;
		/// <summary>
		/// Created by the constructor. ToArray writes a zero-length element in its place when it is
		/// null.
		/// </summary>
		TModifications m_Modifications;

        #endregion

        /// <summary>
        /// The table that holds this table
        /// </summary>
        TTable m_Parent;

        #endregion
        #region PublicMembers

        /// <summary>
        /// Copied by Clone but not written by ToArray, so an instance returned by FromArray always
        /// has it null.
        /// </summary>
        public Nullable<Int32> KeyColumn = null;

        #endregion
        #region Constructors


        /// <summary>
        /// Initializes a new instance of the TTableReconstructionHints class
        /// </summary>
        public TTableReconstructionHints()
            : this(1)
        {

        }

        /// <summary>
        /// Initializes the table detection hints with supplied values and default values for the unknown data
        /// </summary>
        /// <param name="Strictness">The relative strictness value for these hints [0-2]</param>
        public TTableReconstructionHints(int Strictness)
        {
            // Modifications and BorderColor get fresh instances here, so ToArray and the border
            // color rules have objects to call into on a new instance.
            m_Modifications = new TModifications();
            m_TableWithoutHeaderAllowed = false;
            m_TableBordersProcessorTolerance = 5.0f;
            m_TableBordersProcessorThreshold = 0;
            // The arguments are given in the same order FromArray uses to rebuild a tolerance:
            // left, top, right, bottom, centering. That makes the defaults left 4, top 8, right 4,
            // bottom 2 and centering 5.
            m_Tolerance = new TTolerance(4, 8, 4, 2, 5);
            m_MaxRowDistanceCoeff = 2.35f;
            // The encoded sizes of these three defaults are traced in ToArray.
            m_IgnorableSubStrings = new string[3] { "****", "===", "---" };
            m_FilteredSubStrings = new string[0];
            m_MaxMergeAlignedRowsCount = 10;
            m_MaxMergeUnAlignedRowsCount = 4;
            m_SimilarMaxDistance = 150;
            m_SearchSimilar = false;
            m_MaxVerifiedColMergeCount = 2;
            m_MaxProblematicColMergeCount = 2;
            // HeaderRowsCount starts at -1. ToArray and FromArray round-trip this value as it is.
            m_HeaderRowsCount = -1;
            m_RowMergeAllowed = true;
            m_MaintainOriginalCells = true;
            m_HorizontallyBound = false;
            m_HeaderApproximation = false;
            // Borders are used in automatic mode by default, and all three locks start off.
            m_UseByBorderInAutomatic = true;
            m_LockBordersColor = false;
            m_LockByColCount = false;
            m_LockByRowCount = false;
            m_BorderColor = new CustomColor();

            // Only these three values depend on strictness. The parameterless constructor passes
            // 1, and Clone and FromArray both start from it. Any value outside 0 to 2, such as 5
            // or -1, falls into the default branch: column fill 2.0, table fill 0.5, three rows.
            switch(Strictness)
            {
                case 0:
                    // Level 0 is the only level with a negative column fill ratio and the highest
                    // table fill ratio, 0.7.
                    m_MinimumColumnFillRatio = -1.0f;
                    m_MinimumTableFillRatio = 0.7f;
                    m_MinRowsCount = 1;
                    break;

                // Level 1 gives column fill 1.5, table fill 0.6 and one row. These are the values
                // an instance keeps whenever Clone or FromArray does not overwrite them.
                case 1:
                    m_MinimumColumnFillRatio = 1.5f;
                    m_MinimumTableFillRatio = 0.6f;
                    m_MinRowsCount = 1;
                    break;

                // Level 2 differs from the default branch only in its table fill ratio, 0.6
                // against 0.5.
                case 2:
                    m_MinimumColumnFillRatio = 2f;
                    m_MinimumTableFillRatio = 0.6f;
                    m_MinRowsCount = 3;
                    break;

                default:
                    m_MinimumColumnFillRatio = 2.0f;
                    m_MinimumTableFillRatio = 0.5f;
                    m_MinRowsCount = 3;
                    break;
            }

            m_version = new System.Version(DEFAULT_VERSION_MAJOR, DEFAULT_VERSION_MINOR, DEFAULT_VERSION_BUILD, DEFAULT_VERSION_REVISION);
        }

        /// <summary>
        /// The constructor combines these four into the version stamped on new hints. ToArray
        /// writes the parts as four separate Int32 elements.
        /// </summary>
        public const int DEFAULT_VERSION_MAJOR = 1;
        public const int DEFAULT_VERSION_MINOR = 6;
        public const int DEFAULT_VERSION_BUILD = 1;
        public const int DEFAULT_VERSION_REVISION = 0; 

        #endregion
        #region Properties

        #region AutoMode

        /// <summary>
        /// Gets/Sets whether rows that probably belong together may be merged.
        /// </summary>
        [Category("Table Detection")]
        public bool RowMergeAllowed
        {
            // Round-tripped under TboolRowMergeAllowed. When that element is absent, FromArray
            // keeps the constructor default of true.
            get { return m_RowMergeAllowed; }
            set { m_RowMergeAllowed = value; }
        }

        /// <summary>
        /// Gets/Sets whether the original cells are maintained.
        /// </summary>
        [Category("Table Detection")]
        public bool MaintainOriginalCells
        {
            // Round-tripped under TboolMaintainOriginalCells. It defaults to true when absent from
            // a record.
            get { return m_MaintainOriginalCells; }
            set { m_MaintainOriginalCells = value; }
        }

        /// <summary>
        /// Gets/Sets whether the table is horizontally bound.
        /// </summary>
        [Category("Table Detection")]
        public bool HorizontallyBound
        {
            // Written under TboolHorizontallyBound and also fed to the borders processor by
            // AvailableBorderColors.
            get { return m_HorizontallyBound; }
            set { m_HorizontallyBound = value; }
        }

        /// <summary>
        /// Gets/Sets whether similar tables are searched.
        /// </summary>
        [Category("Table Detection")]
        public bool SearchSimilar
        {
            // Defaults to false and is optional when reading.
            get { return m_SearchSimilar; }
            set { m_SearchSimilar = value; }
        }

        /// <summary>
        /// Gets/Sets the number of header rows.
        /// </summary>
        [Category("Table Detection")]
        public int HeaderRowsCount
        {
            // Defaults to -1. The value is optional on read and is stored under
            // TintHeaderRowsCount.
            get { return m_HeaderRowsCount; }
            set { m_HeaderRowsCount = value; }
        }

        /// <summary>
        /// Gets/Sets the maximum distance used when searching similar tables.
        /// </summary>
        [Category("Table Detection")]
        public int SimilarMaxDistance
        {
            // Defaults to 150 and is stored under TintSimilarMaxDistance.
            get { return m_SimilarMaxDistance; }
            set { m_SimilarMaxDistance = value; }
        }

        /// <summary>
        /// Gets/Sets whether the table is mandatory or not (in non-manual mode)
        /// </summary>
        [Category("Table Detection")]
        public bool IsMandatory
        {
            // Starts false because the constructor never assigns it. FromArray requires it.
            get { return m_IsMandatory; }
            set { m_IsMandatory = value; }
        }

        /// <summary>
        /// Gets/Sets the minimum fillrate of column considered to be relevant during separation process.
        /// </summary>
        [Category("Table Detection")]
        public float MinimumColumnFillRatio
        {
            // The default depends on strictness: -1.0, 1.5, 2.0, or 2.0 for any other level.
            // FromArray requires this value.
            get { return m_MinimumColumnFillRatio; }
            set { m_MinimumColumnFillRatio = value; }
        }

        /// <summary>
        /// When true, allows approximation of the header. Basically, allows to
        /// discard false detection coming from other similar tables.
        /// </summary>
        [Category("Table Detection")]
        public bool HeaderApproximation
        {
            // Defaults to false and is optional when reading.
            get { return m_HeaderApproximation; }
            set { m_HeaderApproximation = value; }
        }

        /// <summary>
        /// Whether the color of borders should be locked
        /// </summary>
        [Category("Table Detection")]
        public bool LockBordersColor
        {
            get
            {
                // Reading has a side effect: whenever the border color is the all-color choice,
                // the stored lock is cleared before it is returned. A lock is therefore never
                // reported for that color.
                if (m_BorderColor != null && m_BorderColor.IsAllColor())
                    m_LockBordersColor = false;

                return m_LockBordersColor;
            }
            set
            {
                // Performs the same clearing as the getter, and does it first so the reset below
                // sees the corrected flag. With an all-color border, switching the lock off
                // therefore does not replace the color.
                if(m_BorderColor != null && m_BorderColor.IsAllColor())
                    m_LockBordersColor = false;
                
                // Only a true-to-false change discards the chosen color and replaces it with a new
                // CustomColor. Setting true, or setting false when already false, keeps the color.
                // Example: lock true with a specific color, then set false, and the color is
                // reset.
                if (m_LockBordersColor && !value)
                    m_BorderColor = new CustomColor();

                // The requested value is stored even for an all-color border. The getter clears it
                // again on the next read.
                m_LockBordersColor = value;
            }
        }

        /// <summary>
        /// Whether to use an existing borders to deduce what to do in non-manual mode
        /// </summary>
        public bool UseByBorderInAutomatic
        {
            // Carries no Category attribute, unlike its neighbours, so a property grid shows it
            // outside the "Table Detection" group.
            get { return m_UseByBorderInAutomatic; }
            set { m_UseByBorderInAutomatic = value; }
        }

        /// <summary>
        /// Whether the column count should be locked
        /// </summary>
        [Category("Table Detection")]
        public bool LockByColCount
        {
            // Defaults to false and is stored under TboolLockByColCount.
            get { return m_LockByColCount; }
            set { m_LockByColCount = value; }
        }

        /// <summary>
        /// Whether the row count should be locked
        /// </summary>
        [Category("Table Detection")]
        public bool LockByRowCount
        {
            // Defaults to false and is stored under TboolLockByRowCount.
            get { return m_LockByRowCount; }
            set { m_LockByRowCount = value; }
        }

        /// <summary>
        /// Holds the color used for the table own borders
        /// </summary>
        [Category("Table Detection")]
        public CustomColor BorderColor
        {
            get { return m_BorderColor; }
            set 
            {
                // The color is stored before the checks, so the lock follows it. A specific color,
                // neither any nor all, turns the lock on. The all-color choice turns it off. The
                // any-color choice leaves the lock unchanged. The value must be non-null because
                // methods are called on it.
                m_BorderColor = value;
                if (!value.IsAnyColor() && !value.IsAllColor())
                    m_LockBordersColor = true;

                if (value.IsAllColor())
                    m_LockBordersColor = false;
            }
        }

        /// <summary>
        /// Gets/Sets the minimum filled-rate of the whole table to be considered as one.
        /// </summary>
        [Category("Table Detection")]
        public float MinimumTableFillRatio
        {
            // The default depends on strictness. When a record lacks this value, FromArray leaves
            // the strictness-1 value of 0.6.
            get { return m_MinimumTableFillRatio; }
            set { m_MinimumTableFillRatio = value; }
        }

        /// <summary>
        /// Gets/Sets the maximum vertical distance between two lines that could be considered in the same row
        /// </summary>
        [Category("Table Detection")]
        public float MaxRowDistanceCoeff
        {
            // Defaults to 2.35. FromArray requires this value.
            get { return m_MaxRowDistanceCoeff; }
            set { m_MaxRowDistanceCoeff = value; }
        }

        /// <summary>
        /// Gets/Sets the number of allowed verified columns merging
        /// </summary>
        [Category("Table Detection")]
        public int MaxVerifiedColMergeCount
        {
            // Defaults to 2 and is optional when reading.
            get { return m_MaxVerifiedColMergeCount; }
            set { m_MaxVerifiedColMergeCount = value; }
        }

        /// <summary>
        /// Gets/Sets the number of allowed problematic columns merging
        /// </summary>
        [Category("Table Detection")]
        public int MaxProblematicColMergeCount
        {
            // Defaults to 2 and is optional when reading.
            get { return m_MaxProblematicColMergeCount; }
            set { m_MaxProblematicColMergeCount = value; }
        }

        /// <summary>
        /// Gets/Sets the minimum number of rows in a valid table.
        /// </summary>
        [Category("Table Detection")]
        public int MinRowsCount
        {
            // The default depends on strictness: 1 for levels 0 and 1, 3 otherwise.
            get { return m_MinRowsCount; }
            set { m_MinRowsCount = value; }
        }

        /// <summary>
        /// Gets/Sets the list of substring that could be ignored from the distance computation.
        /// </summary>
        [Category("Table Detection")]
        public string[] IgnorableSubStrings
        {
            // The array is stored as given. Null or empty entries are not removed here, unlike in
            // FilteredSubStrings. A null entry later makes ToArray's UTF-16 encoding throw
            // ArgumentNullException.
            get { return m_IgnorableSubStrings; }
            set { m_IgnorableSubStrings = value; }
        }

        /// <summary>
        /// Gets/Sets the certain list of sub string that should be discarded or cut off during
        /// the reconstruction process.
        /// </summary>
        [Category("Table Detection")]
        public string[] FilteredSubStrings
        {
            get { return m_FilteredSubStrings; }
            set 
            {
                // Builds a new array holding only non-null, non-empty entries, in their original
                // order. Example: {"a", "", null, "b"} becomes {"a", "b"}. A null array throws
                // when its Length is read.
                List<string> _values = new List<string>();

                for (int i = 0; i < value.Length; i++)
                    if (!string.IsNullOrEmpty(value[i]))
                        _values.Add(value[i]);

                // Because of this filtering, ToArray never writes a zero-length filtered element.
                m_FilteredSubStrings = _values.ToArray();
 
            }
        }

        #endregion

        #region TableBordersProcessor

        /// <summary>
        /// Gets/Sets the acceptable relative deviation (%) used for border processor
        /// </summary>
        [Category("Table Borders Detection")]
        public int TableBordersProcessorThreshold
        {
            // Defaults to 0 and is required by FromArray.
            get { return m_TableBordersProcessorThreshold; }
            set { m_TableBordersProcessorThreshold = value; }
        }

        /// <summary>
        /// Gets/Sets the minimum relative distance allowed between two horizontals/verticals
        /// </summary>
        [Category("Table Borders Detection")]
        public float TableBordersProcessorTolerance
        {
            // Defaults to 5.0 and is required by FromArray.
            get { return m_TableBordersProcessorTolerance; }
            set { m_TableBordersProcessorTolerance = value; }
        }

        #endregion

        #region SemiAutomatic


        /// <summary>
        /// Gets/Sets whether the automated process is allowed to automatically generate
        /// header for tables that does not have define header.
        /// </summary>
        [Category("Table Detection")]
        public bool TableWithoutHeaderAllowed
        {
            // Defaults to false and is required by FromArray.
            get { return m_TableWithoutHeaderAllowed; }
            set { m_TableWithoutHeaderAllowed = value; }
        }

        #endregion

        #region DisplayMode

        /// <summary>
        /// Gets/Sets the maximum merger count for aligned rows
        /// </summary>
        [Category("Table Detection")]
        public int MaxMergeAlignedRowsCount
        {
            // Defaults to 10. It is the aligned counterpart of MaxMergeUnAlignedRowsCount.
            get { return m_MaxMergeAlignedRowsCount; }
            set { m_MaxMergeAlignedRowsCount = value; }
        }

        /// <summary>
        /// Gets/Sets the maximum merger count for unaligned rows
        /// </summary>
        [Category("Table Detection")]
        public int MaxMergeUnAlignedRowsCount
        {
            // Defaults to 4 and is required by FromArray.
            get { return m_MaxMergeUnAlignedRowsCount; }
            set { m_MaxMergeUnAlignedRowsCount = value; }
        }

        /// <summary>
        /// Gets/Sets the detection tolerance used during AGGLOMERATION - RECURSIVE - ACT 2
        /// </summary>
        [Category("Table Detection"), Browsable(false)]
        public TTolerance Tolerance
        {
            // Browsable(false) hides it from a property grid. Clone copies it through the
            // TTolerance copy constructor, and FromArray rebuilds it from its five parts.
            get { return m_Tolerance; }
            set { m_Tolerance = value; }
        }

        [Category("Table Detection")]
        public TModifications Modifications
        {
            // FromArray sets this only when the record holds a non-empty modifications element.
            get { return m_Modifications; }
            set { m_Modifications = value; }
        }

        [Category("Table Detection")]
        public TCreationBoundaries CreationBoundaries
        {
            // Clone builds a new TCreationBoundaries from the four sides in left, top, right,
            // bottom order, the same order FromArray uses.
            get { return m_CreationBoundaries; }
            set { m_CreationBoundaries = value; }
        }

        [Category("Table Detection")]
        public TTableCreationMethod CreationMethod
        {
            // FromArray requires this value, and only as a value the enum defines.
            get { return m_CreationMethod; }
            set { m_CreationMethod = value; }
        }

        /// <summary>
        /// Gets/Sets the version this hint.
        /// Every time a revision is made on the class, this value must be added with
        /// the newest information
        /// </summary>
        [Category("Version")]
        public System.Version Version
        {
            // Clone copies it with System.Version.Clone. When it is null, ToArray writes four
            // empty elements, which FromArray reads as missing and replaces with 1.3.5.0.
            get { return m_version; }
            set { m_version = value; }
        }

        public TTable Parent
        {
            // Not serialized. Clone gives the copy the same parent, and FromArray leaves it null,
            // so AvailableBorderColors lists only the two fixed choices until this is set.
            get { return m_Parent; }
            set { m_Parent = value; }
        }

        public List<CustomColor> AvailableBorderColors
        {
            get
            {
                // A new list is built on each read. The any-color and all-color entries always
                // come first, in that order.
                List<CustomColor> _Cols = new List<CustomColor>();
                CustomColor _Col1 = new CustomColor();
                _Col1.ColorName = CustomColor.AnyColor;
                _Cols.Add(_Col1);

                CustomColor _Col2 = new CustomColor();
                _Col2.ColorName = CustomColor.AllColors;
                _Cols.Add(_Col2);

                // Line colors are added only when this table has a parent, that parent has its own
                // Parent, and that object has a borders processor. Otherwise only the two fixed
                // entries are returned.
                if (m_Parent != null 
                    && m_Parent.Parent != null 
                    && m_Parent.Parent.IBordersProcessor != null)
                {
                    // Asks the borders processor for the line colors at this table's location
                    // within IDRFRoot, passing HorizontallyBound along. Each result is wrapped in
                    // a new CustomColor.
                    var Colors = m_Parent.Parent.IBordersProcessor.GetLinesColorsInLocation(m_Parent.Parent.IDRFRoot, m_Parent.Location, m_HorizontallyBound);
                    foreach (var item in Colors)
                        _Cols.Add(new CustomColor(item));
                }

                return _Cols;
            }
        }

        #endregion

        #endregion
        #region IReconstructionHints Members

        /// <summary>
        /// Creates a deep copy of the Current Data
        /// </summary>
        /// <returns>a deep copy of the current data</returns>
        public object Clone()
        {
            // Starts from a strictness-1 instance and then overwrites every field, so no
            // constructor default survives in the copy.
            TTableReconstructionHints _out = new TTableReconstructionHints();

            // Array Clone gives the copy its own arrays, so replacing a slot in one instance does
            // not show in the other. FilteredSubStrings runs through its setter again, which
            // leaves an already filtered array unchanged.
            _out.IgnorableSubStrings = this.IgnorableSubStrings.Clone() as string[];
            _out.FilteredSubStrings = this.FilteredSubStrings.Clone() as string[];
            _out.MaxMergeAlignedRowsCount = this.MaxMergeAlignedRowsCount;
            _out.MaxMergeUnAlignedRowsCount = this.MaxMergeUnAlignedRowsCount;
            _out.MaxRowDistanceCoeff = this.MaxRowDistanceCoeff;
            _out.MinRowsCount = this.MinRowsCount;
            _out.TableBordersProcessorThreshold = this.TableBordersProcessorThreshold;
            _out.TableBordersProcessorTolerance = this.TableBordersProcessorTolerance;
            // Tolerance and CreationBoundaries are rebuilt as new objects rather than shared with
            // the source.
            _out.Tolerance = new TTolerance(this.Tolerance);
            _out.TableWithoutHeaderAllowed = this.TableWithoutHeaderAllowed;

            _out.CreationBoundaries = new TCreationBoundaries(this.CreationBoundaries.Left, this.CreationBoundaries.Top, this.CreationBoundaries.Right, this.CreationBoundaries.Bottom);
            _out.CreationMethod = this.CreationMethod;
            // Modifications goes through its own Clone. The as cast yields null if that Clone
            // returns a different type.
            _out.Modifications = this.Modifications.Clone() as TModifications;

            _out.IsMandatory = this.IsMandatory;
            _out.MinimumColumnFillRatio = this.MinimumColumnFillRatio; 
            _out.MinimumTableFillRatio = this.MinimumTableFillRatio;
            // From here on, several values are read from fields rather than properties. The
            // results are the same, because those getters only return their field.
            _out.SearchSimilar = m_SearchSimilar;
            _out.SimilarMaxDistance = m_SimilarMaxDistance;
            _out.MaxProblematicColMergeCount = m_MaxProblematicColMergeCount;
            _out.MaxVerifiedColMergeCount = m_MaxVerifiedColMergeCount;
            _out.HeaderRowsCount = m_HeaderRowsCount;
            _out.RowMergeAllowed = this.m_RowMergeAllowed;
            _out.MaintainOriginalCells = this.m_MaintainOriginalCells;
            _out.HorizontallyBound = m_HorizontallyBound;
            _out.HeaderApproximation = m_HeaderApproximation;
            // The version is cloned, so changing the copy's Version object does not affect the
            // source.
            _out.m_version = this.m_version.Clone() as System.Version;
            _out.m_UseByBorderInAutomatic = this.m_UseByBorderInAutomatic;
            // The lock flag and border color are assigned to fields directly. Neither the
            // LockBordersColor reset nor the BorderColor lock recomputation runs, so the copy
            // keeps exactly the pair the source holds.
            _out.m_LockBordersColor = this.m_LockBordersColor;
            _out.m_LockByColCount = this.m_LockByColCount;
            _out.m_LockByRowCount = this.m_LockByRowCount;
            _out.m_BorderColor = this.m_BorderColor;

            // The copy gets the same parent, so AvailableBorderColors behaves alike for both.
            _out.m_Parent = this.m_Parent;

            _out.KeyColumn = KeyColumn;

            return _out;
        }

        /// <summary>
        /// converts this hints into a byte byte array for fileString storage
        /// </summary>
        /// <returns>The hints as an array of byte</returns>
        public byte[] ToArray()
        {
            // Works in two passes. First every value is turned into bytes and the total size is
            // computed. Then a buffer of that size is allocated, and a 20-byte header plus one
            // element per value is written into it.
            ElementWriter _writer = new ElementWriter();

            // BitConverter uses the machine's byte order, and FromArray reads with BitConverter in
            // the same way.
            byte[] _MaxRowDistanceCoeff = BitConverter.GetBytes(m_MaxRowDistanceCoeff);

            int _DataSize = 0;
            // Each string adds its UTF-16 byte length plus 8 for the element's key and size
            // fields, which FromArray reads at offsets 0 and 4. With the defaults, "****" gives 8
            // + 8 = 16 bytes, and "===" and "---" give 6 + 8 = 14 each, 44 in all.
            List<byte[]> _IgnorableSubStrings = new List<byte[]>();
            // A null array writes no elements, and FromArray then returns an empty array for it.
            if (m_IgnorableSubStrings != null)
                foreach (string _String in m_IgnorableSubStrings)
                {
                    // An empty string encodes to zero bytes and is dropped on reload. A null entry
                    // makes Encoding.Unicode.GetBytes throw ArgumentNullException.
                    byte[] _StringData = Encoding.Unicode.GetBytes(_String);
                    _IgnorableSubStrings.Add(_StringData);
                    _DataSize += _StringData.Length + 8;
                }

            List<byte[]> _FilteredSubStrings = new List<byte[]>();
            if (m_FilteredSubStrings != null)
            {
                foreach (string _String in m_FilteredSubStrings)
                {
                    byte[] _StringData = Encoding.Unicode.GetBytes(_String);
                    _FilteredSubStrings.Add(_StringData);
                    _DataSize += _StringData.Length + 8;
                }
            }


            // Int32 values encode to four bytes and bool values to one byte, and FromArray decodes
            // each with the matching BitConverter call.
            byte[] _MinRowsCount = BitConverter.GetBytes(m_MinRowsCount);
            byte[] _MaxMergeRowsCount = BitConverter.GetBytes(m_MaxMergeAlignedRowsCount);
            byte[] _MaxMergeWorstRowsCount = BitConverter.GetBytes(m_MaxMergeUnAlignedRowsCount);
            byte[] _TableWithoutHeaderAllowed = BitConverter.GetBytes(m_TableWithoutHeaderAllowed);

            // The tolerance parts are written as five separate elements under the float keys, so
            // FromArray can rebuild the object part by part.
            byte[] _ToleranceTop = BitConverter.GetBytes(m_Tolerance.Top);
            byte[] _ToleranceLeft = BitConverter.GetBytes(m_Tolerance.Left);
            byte[] _ToleranceBottom = BitConverter.GetBytes(m_Tolerance.Bottom);
            byte[] _ToleranceRight = BitConverter.GetBytes(m_Tolerance.Right);
            byte[] _ToleranceCentering = BitConverter.GetBytes(m_Tolerance.Centering);

            byte[] _IsMandatory = BitConverter.GetBytes(m_IsMandatory);
            byte[] _TableBordersProcessorTolerance = BitConverter.GetBytes(m_TableBordersProcessorTolerance);
            byte[] _TableBordersProcessorThreshold = BitConverter.GetBytes(m_TableBordersProcessorThreshold);
            byte[] _MinimumColumnFillRatio = BitConverter.GetBytes(m_MinimumColumnFillRatio);

            // The creation method is stored as its Int32 value. FromArray rejects any value the
            // enum does not define.
            byte[] _CreationHintsMethod = BitConverter.GetBytes((int)m_CreationMethod);
            // The four sides are read straight from m_CreationBoundaries, so it must be set before
            // serializing.
            byte[] _CreationHintsBoundariesTop = BitConverter.GetBytes(m_CreationBoundaries.Top);
            byte[] _CreationHintsBoundariesLeft = BitConverter.GetBytes(m_CreationBoundaries.Left);
            byte[] _CreationHintsBoundariesBottom = BitConverter.GetBytes(m_CreationBoundaries.Bottom);
            byte[] _CreationHintsBoundariesRight = BitConverter.GetBytes(m_CreationBoundaries.Right);

            // The nested modifications record becomes one element's data. When Modifications is
            // null, an empty array is written instead, and FromArray skips it.
            byte[] _HintsModifications = m_Modifications != null ? m_Modifications.ToArray() : new byte[] { };

            byte[] _SearchSimilarMaxDistance = BitConverter.GetBytes(m_SimilarMaxDistance);
            byte[] _HorizontallyBound = BitConverter.GetBytes(m_HorizontallyBound);
            byte[] _HeaderApproximation = BitConverter.GetBytes(m_HeaderApproximation);

            byte[] _UseByBorderInAutomatic = BitConverter.GetBytes(m_UseByBorderInAutomatic);
            byte[] _LockBordersColor = BitConverter.GetBytes(m_LockBordersColor);
            byte[] _LockByColCount = BitConverter.GetBytes(m_LockByColCount);
            byte[] _LockByRowCount = BitConverter.GetBytes(m_LockByRowCount);
            // The border color's ToArray result is stored as UTF-16 text. FromArray decodes it
            // with the same encoding and passes it to the CustomColor string constructor.
            byte[] _BorderColor = Encoding.Unicode.GetBytes(m_BorderColor.ToArray());

            /*Added in version 1.4 */
            byte[] _SearchSimilar = BitConverter.GetBytes(m_SearchSimilar);

            /*Added in version 1.6*/
            byte[] _MinimumTableFillRatio = BitConverter.GetBytes(m_MinimumTableFillRatio);
            byte[] _MaxVerifiedColMergeCount = BitConverter.GetBytes(m_MaxVerifiedColMergeCount);
            byte[] _MaxProblematicColMergeCount = BitConverter.GetBytes(m_MaxProblematicColMergeCount);
            byte[] _RowMergeAllowed = BitConverter.GetBytes(m_RowMergeAllowed);
            byte[] _MaintainOriginalCells = BitConverter.GetBytes(m_MaintainOriginalCells);
            byte[] _HeaderRowsCount = BitConverter.GetBytes(m_HeaderRowsCount);
            byte[] _Major, _Minor, _Build, _Revision;

            // When m_version is null, all four parts become empty arrays. Their zero-length
            // elements are ignored by FromArray, which then falls back to version 1.3.5.0.
            if (m_version != null)
            {
                _Major = BitConverter.GetBytes(m_version.Major);
                _Minor = BitConverter.GetBytes(m_version.Minor);
                _Build = BitConverter.GetBytes(m_version.Build);
                _Revision = BitConverter.GetBytes(m_version.Revision);
            }
            else
            {
                _Major = _Minor = _Build = _Revision = new byte[] { };
            }

            // The string elements were counted above, so only the fixed elements go through
            // GetExpectedBufferLength. An element added to the writes below must also be listed
            // here, because the buffer is allocated from this total.
            _DataSize += _writer.GetExpectedBufferLength(_MaxRowDistanceCoeff, _MinRowsCount, _MaxMergeRowsCount, _MaxMergeWorstRowsCount, _TableWithoutHeaderAllowed, _ToleranceTop, _ToleranceLeft, _ToleranceBottom, _ToleranceRight, _ToleranceCentering, _IsMandatory, _TableBordersProcessorTolerance, _TableBordersProcessorThreshold, _MinimumColumnFillRatio, _CreationHintsMethod, _CreationHintsBoundariesTop, _CreationHintsBoundariesLeft, _CreationHintsBoundariesBottom, _CreationHintsBoundariesRight, _HintsModifications, _SearchSimilarMaxDistance, _HorizontallyBound, _SearchSimilar, _MinimumTableFillRatio, _MaxVerifiedColMergeCount, _MaxProblematicColMergeCount, _RowMergeAllowed, _MaintainOriginalCells, _HeaderRowsCount, _HeaderApproximation, _LockBordersColor, _LockByColCount, _LockByRowCount, _BorderColor, _UseByBorderInAutomatic, _Major, _Minor, _Build, _Revision);


            byte[] _out;
            // The buffer is sized from the total computed above, header included as far as
            // GetExpectedBufferLength accounts for it.
            _out = _writer.AllocateMemory(_DataSize, 0);

            // The header occupies the first 20 bytes. FromArray reads the record key at offset 0,
            // the content size at 4 and the data size at 8. Writing then resumes at offset 20.
            _writer.SetRunningOffset(0);
            _writer.WriteHeader(_out, ElementWriter.TTableReconstructionHints, _DataSize, 0, 0, 0);
            _writer.SetRunningOffset(20);
            // The write order differs from the field order and need not match FromArray, which
            // dispatches on each element's key. The key constants must stay stable for stored
            // records to load.
            _writer.WriteDataElement(_MaxRowDistanceCoeff, _out, ElementWriter.TfloatMaxRowDistanceCoeff);

            // Writes one element per substring, repeating the same key. FromArray appends each to
            // a list, so the order is kept.
            foreach (byte[] _String in _IgnorableSubStrings)
                _writer.WriteDataElement(_String, _out, ElementWriter.TByteArrayIgnorableSubstring);

            foreach (byte[] _String in _FilteredSubStrings)
                _writer.WriteDataElement(_String, _out, ElementWriter.TByteArrayFilteredSubstring);

            //----------------------------------

            _writer.WriteDataElement(_MinRowsCount, _out, ElementWriter.TintMinRowsCount);
            // The aligned count goes under TintMaxMergeRowsCount and the unaligned count under
            // TintMaxMergeWorstRowsCount.
            _writer.WriteDataElement(_MaxMergeRowsCount, _out, ElementWriter.TintMaxMergeRowsCount);
            _writer.WriteDataElement(_MaxMergeWorstRowsCount, _out, ElementWriter.TintMaxMergeWorstRowsCount);

            _writer.WriteDataElement(_TableWithoutHeaderAllowed, _out, ElementWriter.TboolTableWithoutHeaderAllowed);

            // Top, left, bottom, right and centering each get their own float-keyed element.
            _writer.WriteDataElement(_ToleranceTop, _out, ElementWriter.TfloatToleranceTop);
            _writer.WriteDataElement(_ToleranceLeft, _out, ElementWriter.TfloatToleranceLeft);
            _writer.WriteDataElement(_ToleranceBottom, _out, ElementWriter.TfloatToleranceBottom);
            _writer.WriteDataElement(_ToleranceRight, _out, ElementWriter.TfloatToleranceRight);
            _writer.WriteDataElement(_ToleranceCentering, _out, ElementWriter.TfloatToleranceCentering);

            _writer.WriteDataElement(_IsMandatory, _out, ElementWriter.TboolIsMandatory);

            _writer.WriteDataElement(_TableBordersProcessorTolerance, _out, ElementWriter.TfloatTableBordersProcessorTolerance);
            _writer.WriteDataElement(_TableBordersProcessorThreshold, _out, ElementWriter.TintTableBordersProcessorThreshold);

            _writer.WriteDataElement(_MinimumColumnFillRatio, _out, ElementWriter.TfloatMinimumColumnFillRatio);

            _writer.WriteDataElement(_CreationHintsMethod, _out, ElementWriter.TintCreationHintsMethod);

            // The boundaries are written under the Tint…Boundaries keys, which FromArray decodes
            // as floats.
            _writer.WriteDataElement(_CreationHintsBoundariesTop, _out, ElementWriter.TintCreationHintsBoundariesTop);
            _writer.WriteDataElement(_CreationHintsBoundariesLeft, _out, ElementWriter.TintCreationHintsBoundariesLeft);
            _writer.WriteDataElement(_CreationHintsBoundariesBottom, _out, ElementWriter.TintCreationHintsBoundariesBottom);
            _writer.WriteDataElement(_CreationHintsBoundariesRight, _out, ElementWriter.TintCreationHintsBoundariesRight);

            _writer.WriteDataElement(_SearchSimilarMaxDistance, _out, ElementWriter.TintSimilarMaxDistance);

            _writer.WriteDataElement(_HorizontallyBound, _out, ElementWriter.TboolHorizontallyBound);

            /*Added after version 1.4*/
            _writer.WriteDataElement(_SearchSimilar, _out, ElementWriter.TboolSearchSimilar);

            /*Added after version 1.5*/
            _writer.WriteDataElement(_HeaderApproximation, _out, ElementWriter.TboolHeaderApproximation);

            /*Added After version 1.6.1*/
            _writer.WriteDataElement(_UseByBorderInAutomatic, _out, ElementWriter.TboolUseByBorderInAutomatic);
            // The lock flag is written as stored in the field, not through the LockBordersColor
            // getter, so any clearing that getter would apply is skipped here.
            _writer.WriteDataElement(_LockBordersColor, _out, ElementWriter.TboolLockBordersColor);
            _writer.WriteDataElement(_LockByColCount, _out, ElementWriter.TboolLockByColCount);
            _writer.WriteDataElement(_LockByRowCount, _out, ElementWriter.TboolLockByRowCount);
            _writer.WriteDataElement(_BorderColor, _out, ElementWriter.TbyteArrayCustomColor);

            // The four version parts are separate elements. FromArray builds a Version only when
            // all four are present and non-empty.
            _writer.WriteDataElement(_Major, _out, ElementWriter.TintVersionMajor);
            _writer.WriteDataElement(_Minor, _out, ElementWriter.TintVersionMinor);
            _writer.WriteDataElement(_Build, _out, ElementWriter.TintVersionBuild);
            _writer.WriteDataElement(_Revision, _out, ElementWriter.TintVersionRevision);

            /*Added after version 1.4*/
            _writer.WriteDataElement(_MinimumTableFillRatio, _out, ElementWriter.TfloatTableFillRatio);
            _writer.WriteDataElement(_MaxVerifiedColMergeCount, _out, ElementWriter.TintMaxVerifiedColMergeCount);
            _writer.WriteDataElement(_MaxProblematicColMergeCount, _out, ElementWriter.TintMaxProblematicColMergeCount);
            _writer.WriteDataElement(_RowMergeAllowed, _out, ElementWriter.TboolRowMergeAllowed);

            /*Added after version 1.5*/
            _writer.WriteDataElement(_MaintainOriginalCells, _out, ElementWriter.TboolMaintainOriginalCells);
            _writer.WriteDataElement(_HeaderRowsCount, _out, ElementWriter.TintHeaderRowsCount);

            // The nested modifications record is written last, as a single element whose data
            // FromArray hands to TModifications.FromArray.
            _writer.WriteDataElement(_HintsModifications, _out, ElementWriter.TBTableReconstructionHintsModifications);

            return _out;
        }

        /// <summary>
        /// Creates a proper instance of table reconstruction hints object from a supplied array of byte
        /// </summary>
        /// <param name="Buffer">The array of byte from which to recreate the reconstruction hints</param>
        /// <returns>an instance of table reconstruction hints stored within the array of byte</returns>
        internal static TTableReconstructionHints FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes)
        {
            // Reads from offset 0 across the whole buffer. Callers must pass a non-null buffer,
            // since its Length is read here.
            return FromArray(Buffer, BinRes, 0, Buffer.Length);
        }


        /// <summary>
        /// Creates a proper instance of table reconstruction hints object from a supplied array of byte
        /// </summary>
        /// <param name="Buffer">The array of byte from which to recreate the reconstruction hints</param>
        /// <returns>an instance of table reconstruction hints stored within the array of byte</returns>
        internal static TTableReconstructionHints FromArray(byte[] Buffer, IDRFBinaryProcessor BinRes, int Start, int Count)
        {
            // These checks return null. At least 20 bytes are needed to hold the header.
            if (Buffer == null || Count < 20)
                return null;

            // Start must leave room for the whole 20-byte header. With a 100-byte buffer, for
            // example, Start may be at most 80.
            if (Start < 0 || Start > Buffer.Length - 20)
                return null;

            // The record must begin with the TTableReconstructionHints key that ToArray writes
            // into its header.
            if (BitConverter.ToInt32(Buffer, Start) != ElementWriter.TTableReconstructionHints)
                return null;

            // The content size bounds the elements this method decodes. The data size bounds a
            // following region that is only walked.
            int _self_content_size = BitConverter.ToInt32(Buffer, Start + 4);
            int _self_data_size = BitConverter.ToInt32(Buffer, Start + 8);

            // Both sizes are checked against the bytes after the header without adding them
            // together, so two large sizes cannot overflow int and pass. Example: a 100-byte
            // buffer with Start 0 leaves 80 bytes; content 60 with data 30 fails because 30 > 20.
            int _available = Buffer.Length - Start - 20;
            if (_self_content_size < 0 || _self_data_size < 0
                || _self_content_size > _available
                || _self_data_size > _available - _self_content_size)
                return null;

            // Absolute end offsets: content runs from Start + 20 to _contentend, and the data
            // region from there to _loopend.
            int _contentend = _self_content_size + Start + 20;
            int _loopend = _self_data_size + _contentend;

            // A record whose content and data sizes are both zero carries nothing and yields null.
            if (_self_content_size + _self_data_size <= 0)
                return null;


            #region temp

            // Each value starts as null, so the end of the method can tell which elements were
            // present. The lists collect repeated substring elements.
            float? _MaxRowDistanceCoeff = null;
            List<string> _IgnorableSubStrings = new List<string>();
            List<string> _FilteredSubStrings = new List<string>();
            int? _MinrowsCount = null;
            int? _MaxMergeRowsCount = null;
            int? _MaxMergeWorstRowsCount = null;
            bool? _TableWithoutHeaderAllowed = null;
            float? _ToleranceTop = null;
            float? _ToleranceLeft = null;
            float? _ToleranceBottom = null;
            float? _ToleranceRight = null;
            float? _ToleranceCentering = null;
            bool? _IsMandatory = null;
            float? _TableBordersProcessorTolerance = null;
            int? _TableBordersProcessorThreshold = null;
            float? _MinimumColumnFillRatio = null;

            TTableCreationMethod? _CreationHintsMethod = null;
            float? _CreationHintsBoundariesTop = null;
            float? _CreationHintsBoundariesLeft = null;
            float? _CreationHintsBoundariesBottom = null;
            float? _CreationHintsBoundariesRight = null;

            TModifications _HintsModifications = null;

            int? _SearchSimilarMaxDistance = null;
            bool? _HorizontallyBound = null;
            bool? _SearchSimilar = null;
            bool? _UseByBorderInAutomatic = null;
            bool? _LockBordersColor = null;
            bool? _LockByColCount = null;
            bool? _LockByRowCount = null;
            bool? _HeaderApproximation = null;
            string _BorderColor = null;
            float? _MinimumTableFillRatio = null;
            int? _MaxVerifiedColMergeCount = null;
            int? _MaxProblematicColMergeCount = null;
            int? _HeaderRowsCount = null;
            bool? _RowMergeAllowed = null;
            bool? _MaintainOriginalCells = null;

            int? _VersionMajor = null;
            int? _VersionMinor = null;
            int? _VersionBuild = null;
            int? _VersionRevision = null;
            
            #endregion


            #region Read content

            // Decoding starts right after the 20-byte header.
            int _index = Start + 20;

            while (_index < _contentend)
            {
                // Each element must fit entirely inside the content region before its key is acted
                // on. A malformed element makes the whole read return null.
                if (ReadElementSize(Buffer, _index, _contentend) < 0)
                    return null;

                int _nb_bytes = 0;
                // The element key sits at offset 0, its data size at offset 4, and its data at
                // offset 8.
                int _OpKey = BitConverter.ToInt32(Buffer, _index);
                bool _Break = false;

                switch (_OpKey)
                {
                    // A zero key ends the content early, and the values found up to that point
                    // still count.
                    case 0:
                        _Break = true;
                        break;

                    // Every case follows the same pattern. The size at offset 4 is kept in
                    // _nb_bytes for advancing, and the value at offset 8 is read only when the
                    // size is non-zero, so a zero-length element leaves the value missing.
                    case ElementWriter.TfloatMaxRowDistanceCoeff:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _MaxRowDistanceCoeff = BitConverter.ToSingle(Buffer, _index + 8);
                        break;

                    // Decodes exactly _nb_bytes bytes as UTF-16 and appends the result. Repeated
                    // elements build the list in buffer order.
                    case ElementWriter.TByteArrayIgnorableSubstring:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _IgnorableSubStrings.Add(Encoding.Unicode.GetString(Buffer, _index + 8, _nb_bytes));
                        break;

                    case ElementWriter.TByteArrayFilteredSubstring:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _FilteredSubStrings.Add(Encoding.Unicode.GetString(Buffer, _index + 8, _nb_bytes));
                        break;

                    case ElementWriter.TintMinRowsCount:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _MinrowsCount = BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    // Fills the aligned row merge count. TintMaxMergeWorstRowsCount, further down,
                    // fills the unaligned one.
                    case ElementWriter.TintMaxMergeRowsCount:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _MaxMergeRowsCount = BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TboolTableWithoutHeaderAllowed:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _TableWithoutHeaderAllowed = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    case ElementWriter.TintMaxMergeWorstRowsCount:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _MaxMergeWorstRowsCount = BitConverter.ToInt32(Buffer, _index + 8);
                        break;


                    #region Tolerance
                    // Tints and the other int-keyed tolerance cases carry Int32 values converted
                    // to float. When both forms of a part appear, the later one in the buffer
                    // wins, because each simply overwrites the nullable.
                    case ElementWriter.Tints:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceTop = (float)BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TfloatToleranceTop:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceTop = BitConverter.ToSingle(Buffer, _index + 8);
                        break;


                    case ElementWriter.Tintl:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceLeft = (float)BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TfloatToleranceLeft:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceLeft = BitConverter.ToSingle(Buffer, _index + 8);
                        break;


                    case ElementWriter.Tintb:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceBottom = (float)BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TfloatToleranceBottom:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceBottom = BitConverter.ToSingle(Buffer, _index + 8);
                        break;


                    case ElementWriter.Tintr:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceRight = (float)BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TfloatToleranceRight:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceRight = BitConverter.ToSingle(Buffer, _index + 8);
                        break;


                    case ElementWriter.Tintc:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceCentering = (float)BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TfloatToleranceCentering:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _ToleranceCentering = BitConverter.ToSingle(Buffer, _index + 8);
                        break;
                    #endregion

                    case ElementWriter.TboolIsMandatory:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _IsMandatory = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    case ElementWriter.TfloatTableBordersProcessorTolerance:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _TableBordersProcessorTolerance = BitConverter.ToSingle(Buffer, _index + 8);
                        break;


                    case ElementWriter.TintTableBordersProcessorThreshold:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _TableBordersProcessorThreshold = BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TfloatMinimumColumnFillRatio:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _MinimumColumnFillRatio = BitConverter.ToSingle(Buffer, _index + 8);
                        break;

                    // A stored value the enum does not define leaves the method null. That fails
                    // the required-values check, so the whole read returns null.
                    case ElementWriter.TintCreationHintsMethod:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                        {
                            int _creation_method_index = BitConverter.ToInt32(Buffer, _index + 8);
                            if (Enum.IsDefined(typeof(TTableCreationMethod), _creation_method_index))
                                _CreationHintsMethod = (TTableCreationMethod)_creation_method_index;
                        }
                        break;

                    // Tintty, Tintly, Tintby and Tintry carry Int32 boundaries converted to float.
                    // The Tint…Boundaries keys carry floats read with ToSingle. Either form
                    // satisfies the required check.
                    case ElementWriter.Tintty:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _CreationHintsBoundariesTop = (float)BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TintCreationHintsBoundariesTop:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _CreationHintsBoundariesTop = BitConverter.ToSingle(Buffer, _index + 8);
                        break;

                    case ElementWriter.Tintly:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _CreationHintsBoundariesLeft = (float)BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TintCreationHintsBoundariesLeft:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _CreationHintsBoundariesLeft = BitConverter.ToSingle(Buffer, _index + 8);
                        break;

                    case ElementWriter.Tintby:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _CreationHintsBoundariesBottom = (float)BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TintCreationHintsBoundariesBottom:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _CreationHintsBoundariesBottom = BitConverter.ToSingle(Buffer, _index + 8);
                        break;

                    case ElementWriter.Tintry:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _CreationHintsBoundariesRight = (float)BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TintCreationHintsBoundariesRight:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _CreationHintsBoundariesRight = BitConverter.ToSingle(Buffer, _index + 8);
                        break;

                    // The nested record is parsed from the _nb_bytes bytes that start right after
                    // this element's size field, with BinRes passed along.
                    case ElementWriter.TBTableReconstructionHintsModifications:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _HintsModifications = TModifications.FromArray(Buffer, BinRes, _index + 8, _nb_bytes);
                        break;

                    case ElementWriter.TintSimilarMaxDistance:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _SearchSimilarMaxDistance = BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TboolHorizontallyBound:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _HorizontallyBound = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    case ElementWriter.TboolSearchSimilar:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _SearchSimilar = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    case ElementWriter.TboolHeaderApproximation:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _HeaderApproximation = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    case ElementWriter.TboolUseByBorderInAutomatic:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _UseByBorderInAutomatic = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    case ElementWriter.TboolLockBordersColor:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _LockBordersColor = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    case ElementWriter.TboolLockByColCount:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _LockByColCount = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    case ElementWriter.TboolLockByRowCount:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _LockByRowCount = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    // A zero-length color element leaves _BorderColor null, which is later treated
                    // as "no color stored".
                    case ElementWriter.TbyteArrayCustomColor:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _BorderColor = Encoding.Unicode.GetString(Buffer, _index + 8, _nb_bytes);
                        break;

                    case ElementWriter.TfloatTableFillRatio:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _MinimumTableFillRatio = BitConverter.ToSingle(Buffer, _index + 8);
                        break;
                    
                    case ElementWriter.TintMaxVerifiedColMergeCount:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _MaxVerifiedColMergeCount = BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TintMaxProblematicColMergeCount:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _MaxProblematicColMergeCount = BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TintHeaderRowsCount:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _HeaderRowsCount = BitConverter.ToInt32(Buffer, _index + 8);
                        break;

                    case ElementWriter.TboolRowMergeAllowed:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _RowMergeAllowed = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;
                    
                    case ElementWriter.TboolMaintainOriginalCells:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _MaintainOriginalCells = BitConverter.ToBoolean(Buffer, _index + 8);
                        break;

                    // Each version part is read independently, and all four must appear for the
                    // stored version to be used.
                    case ElementWriter.TintVersionMajor:
                        if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _VersionMajor = BitConverter.ToInt32(Buffer, _index + 8);
                            break;

                    case ElementWriter.TintVersionMinor:
                            if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _VersionMinor = BitConverter.ToInt32(Buffer, _index + 8);
                                break;

                     case ElementWriter.TintVersionBuild:
                            if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _VersionBuild = BitConverter.ToInt32(Buffer, _index + 8);
                                break;

                    case ElementWriter.TintVersionRevision:
                            if ((_nb_bytes = BitConverter.ToInt32(Buffer, _index + 4)) != 0)
                            _VersionRevision = BitConverter.ToInt32(Buffer, _index + 8);
                            break;

                    // Unknown keys are skipped by their declared size, so a record carrying
                    // elements this code does not know still loads.
                    default:
                        _nb_bytes = BitConverter.ToInt32(Buffer, _index + 4);
                        break;
                }

                if (_Break)
                    break;

                // Advances past the 8 bytes of key and size plus the data. A float element of size
                // 4, for example, moves the index by 12.
                _index += _nb_bytes + 8;
            }
             

            #endregion

            //---------------

            int _trailingCursor = _contentend;

            // Walks the data region after the content with the same element framing, stopping at a
            // zero key or an element that does not fit. Unlike the content loop, a bad element
            // here ends the walk without failing the read.
            while (_trailingCursor < _loopend)
            {
                if (ReadElementSize(Buffer, _trailingCursor, _loopend) < 0)
                    break;

                int _nb_bytes = 0;
                int _OpKey = BitConverter.ToInt32(Buffer, _trailingCursor);
                bool _Break = false;
                switch (_OpKey)
                {
                    case 0:
                        _Break = true;
                        break;

                    default:
                        _nb_bytes = BitConverter.ToInt32(Buffer, _trailingCursor + 4);
                        break;
                }

                if (_Break)
                    break;

                _trailingCursor += _nb_bytes + 8;
            }

            //-----------

            if (_MaxRowDistanceCoeff.HasValue && _MinrowsCount.HasValue && _MaxMergeRowsCount.HasValue && _MaxMergeWorstRowsCount.HasValue && _TableWithoutHeaderAllowed.HasValue && _ToleranceTop.HasValue && _ToleranceLeft.HasValue && _ToleranceBottom.HasValue && _ToleranceRight.HasValue && _ToleranceCentering.HasValue && _IsMandatory.HasValue && _TableBordersProcessorTolerance.HasValue && _TableBordersProcessorThreshold.HasValue && _MinimumColumnFillRatio.HasValue && _CreationHintsMethod.HasValue && _CreationHintsBoundariesTop.HasValue && _CreationHintsBoundariesLeft.HasValue && _CreationHintsBoundariesBottom.HasValue && _CreationHintsBoundariesRight.HasValue)
            {
                // Built only when all nineteen core values were read. The strictness-1 defaults
                // hold for every optional value that is absent; a record without a table fill
                // ratio, for example, comes back with 0.6.
                TTableReconstructionHints _out = new TTableReconstructionHints();
                _out.MaxRowDistanceCoeff = _MaxRowDistanceCoeff.Value;
                // Both arrays pass through their setters, and the filtered list loses any empty
                // entries there.
                _out.IgnorableSubStrings = _IgnorableSubStrings.ToArray();
                _out.FilteredSubStrings = _FilteredSubStrings.ToArray();
                
                _out.MinRowsCount = _MinrowsCount.Value;
                _out.MaxMergeAlignedRowsCount = _MaxMergeRowsCount.Value;
                _out.MaxMergeUnAlignedRowsCount = _MaxMergeWorstRowsCount.Value;
                _out.TableWithoutHeaderAllowed = _TableWithoutHeaderAllowed.Value;

                // The tolerance is rebuilt in left, top, right, bottom, centering order, and the
                // boundaries on the next lines in left, top, right, bottom order.
                _out.Tolerance = new TTolerance(_ToleranceLeft.Value, _ToleranceTop.Value, _ToleranceRight.Value, _ToleranceBottom.Value, _ToleranceCentering.Value);
                _out.IsMandatory = _IsMandatory.Value;
                _out.TableBordersProcessorTolerance = _TableBordersProcessorTolerance.Value;
                _out.TableBordersProcessorThreshold = _TableBordersProcessorThreshold.Value;
                _out.MinimumColumnFillRatio = _MinimumColumnFillRatio.Value;

                _out.CreationMethod = _CreationHintsMethod.Value;
                _out.CreationBoundaries = new TCreationBoundaries(_CreationHintsBoundariesLeft.Value, _CreationHintsBoundariesTop.Value, _CreationHintsBoundariesRight.Value, _CreationHintsBoundariesBottom.Value);
                // When the buffer held no modifications element, the default instance is kept.
                if (_HintsModifications != null)
                    _out.Modifications = _HintsModifications;

                // Each optional value replaces the constructor default only when its element was
                // present and non-empty.
                if(_SearchSimilarMaxDistance.HasValue)
                    _out.SimilarMaxDistance = _SearchSimilarMaxDistance.Value;

                if (_SearchSimilar.HasValue)
                    _out.SearchSimilar = _SearchSimilar.Value;

                // Assigned through the field, which has the same effect as the plain
                // HorizontallyBound setter.
                if (_HorizontallyBound.HasValue)
                    _out.m_HorizontallyBound = _HorizontallyBound.Value;
                
                if (_MinimumTableFillRatio.HasValue)
                    _out.MinimumTableFillRatio = _MinimumTableFillRatio.Value;

                if (_HeaderRowsCount.HasValue)
                    _out.HeaderRowsCount = _HeaderRowsCount.Value;

                if (_MaxVerifiedColMergeCount.HasValue)
                    _out.MaxVerifiedColMergeCount = _MaxVerifiedColMergeCount.Value;

                if (_MaxProblematicColMergeCount.HasValue)
                    _out.MaxProblematicColMergeCount = _MaxProblematicColMergeCount.Value;

                if (_RowMergeAllowed.HasValue)
                    _out.RowMergeAllowed = _RowMergeAllowed.Value;

                if (_MaintainOriginalCells.HasValue)
                    _out.MaintainOriginalCells = _MaintainOriginalCells.Value;

                if (_HeaderApproximation.HasValue)
                    _out.HeaderApproximation = _HeaderApproximation.Value;

                // The lock flag goes through the LockBordersColor setter while m_BorderColor is
                // still the constructor's default. The border color is then assigned to the field
                // directly, so the BorderColor setter cannot recompute the lock just read.
                if (_LockBordersColor.HasValue)
                    _out.LockBordersColor = _LockBordersColor.Value;

                if (_LockByColCount.HasValue)
                    _out.LockByColCount = _LockByColCount.Value;

                if (_LockByRowCount.HasValue)
                    _out.LockByRowCount = _LockByRowCount.Value;

                // A missing or zero-length color element yields a default CustomColor. Otherwise
                // the decoded text goes to the CustomColor string constructor.
                if (_BorderColor == null)
                    _out.m_BorderColor = new CustomColor();
                else
                    _out.m_BorderColor = new CustomColor(_BorderColor);

                if (_UseByBorderInAutomatic.HasValue)
                    _out.UseByBorderInAutomatic = _UseByBorderInAutomatic.Value;

                System.Version _Version;
                // All four version parts must be present. If any one is missing, for example in a
                // record written while m_version was null, the version falls back to 1.3.5.0.
                if (_VersionMajor.HasValue && _VersionMinor.HasValue && _VersionBuild.HasValue && _VersionRevision.HasValue)
                    _Version = new System.Version(_VersionMajor.Value, _VersionMinor.Value, _VersionBuild.Value, _VersionRevision.Value);
                else
                    _Version = new System.Version(1, 3, 5, 0);
                
                _out.Version = _Version;
                return _out;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns the data length of the element starting at Index, or -1 when the element
        /// does not fit between Index and End
        /// </summary>
        private static int ReadElementSize(byte[] Buffer, int Index, int End)
        {
            // At least 8 bytes must remain for the key and size fields.
            if (End - Index < 8)
                return -1;

            int _size = BitConverter.ToInt32(Buffer, Index + 4);
            // A negative size, or one larger than what remains after the 8 bytes of key and size,
            // is rejected. Example: with 10 bytes left, a size of 4 fails because 4 > 2.
            if (_size < 0 || _size > End - Index - 8)
                return -1;

            // For a positive size, the four bytes at offsets 8 to 11 must also lie inside the
            // buffer, whatever the declared size.
            if (_size > 0 && Index + 12 > Buffer.Length)
                return -1;

            // The caller only tests this for a negative value, and still reads the size again
            // itself to advance.
            return _size;
        }
        #endregion
    }
}

/*
 * Decides which pages and blocks of an IDRF input get decoded. It reads a header once, from either
 * a byte array or a MemoryStream: a 32-bit flag set at offset 21 and an expected page count at
 * offset 57. When the per-page processing flag is on, callers select pages with the Add methods,
 * test pages and blocks with the ShouldProcess methods, and mark pages as done so they are not
 * decoded twice. Each page's state lives in one dictionary entry. When the flag is off or no page
 * is selected, every page and block passes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BRIMEVEL.IDRF
{
	public class BinaryProcessorDecoderMode
	{
		/// <summary>
		/// Keyed by page number; holds entries only for pages that were selected or looked up
		/// through GetPageFlags.
		/// </summary>
		private     Dictionary<int,BinaryProcessorModeInternalFlags>	m_pagesToParse;
		private     MemoryStream									    m_idrfStream;
		private     BinaryProcessorFlagsEnum?						    m_bcf;
		private     byte[]											    m_idrfBuffer;
		/// <summary>
		/// Null until a header is read; ExpectedPagesCount reports -1 in that case.
		/// </summary>
		private		int?											    m_expectedPageCount;
		/// <summary>
		/// Exclusive upper bound for pages the collection and range adders accept; stays 0 unless
		/// per-page processing is on and the header count is positive.
		/// </summary>
		private		int												    m_pageRangeCount;
		/// <summary>
		/// Null means no header read has succeeded yet, so the Add methods call SetFlags again;
		/// true or false is kept from then on.
		/// </summary>
		private		bool?											    m_isValid;
		/// <summary>
		/// Becomes true once any page is selected; while false, the ShouldProcess methods let every
		/// page through.
		/// </summary>
		private		bool											    m_processAnyPage;

		private		int												    m_threadsCapacity;
		private		object											    m_commonLock;
		private		bool											    m_threaded;

		/// <summary>
		/// ShouldParse marks a page as selected and PreviouslyParsed marks it as done; a page is
		/// due only while the first is true and the second false.
		/// </summary>
		private class BinaryProcessorModeInternalFlags
		{
			private     bool    m_shouldParse;
			private     bool    m_previouslyParsed;

			public BinaryProcessorModeInternalFlags()
			{
				m_shouldParse = false;
				m_previouslyParsed = false;
			}

			public bool ShouldParse
			{
				get { return m_shouldParse; }
				set { m_shouldParse = value; }
			}

			public bool PreviouslyParsed
			{
				get { return m_previouslyParsed; }
				set { m_previouslyParsed = value; }
			}
		}

		public BinaryProcessorDecoderMode()
		{
			Init();
		}

		public BinaryProcessorDecoderMode(byte[] IDRFBuffer)
		{
			m_idrfBuffer = IDRFBuffer;
			m_idrfStream = null;
			Init ();
			SetFlags();
		}

		/// <summary>
		/// SetFlags reads the header by seeking, so the stream is rewound to the start afterwards
		/// for the decoder that reads it next.
		/// </summary>
		public BinaryProcessorDecoderMode(MemoryStream IDRFStream)
		{
			m_idrfBuffer = null;
			m_idrfStream = IDRFStream;
			Init ();
			SetFlags();
			m_idrfStream.Seek(0, SeekOrigin.Begin);
		}

		private void Init() 
		{
			m_pagesToParse = new Dictionary<int, BinaryProcessorModeInternalFlags>();
			m_isValid = null; 
			m_processAnyPage = false;

			m_bcf = null;
			m_expectedPageCount = null;
			m_pageRangeCount = 0;

			m_threadsCapacity = 4;
			m_commonLock = new object();
			m_threaded = false;
		}

		internal BinaryProcessorFlagsEnum? BinaryProcessorFlags
		{
			get { return m_bcf; }
		}

		/// <summary>
		/// m_isValid is left as it is, so after a successful read the Add methods do not re-read;
		/// with m_bcf null, FlagsPerPageProcessing is false and they return false.
		/// </summary>
		internal void ResetBufferStream()
		{
			m_idrfBuffer = null;
			m_idrfStream = null;
			m_bcf = null;
			m_expectedPageCount = null;
			m_pageRangeCount = 0;
			m_pagesToParse.Clear ();
		}

		/// <summary>
		/// Example: with an expected count of 10, pages 0 to 9 are accepted, and page 12 only if
		/// AddSinglePageToRange already added it.
		/// </summary>
		private bool IsPageInRange(int pageNumber)
		{
			return m_pagesToParse.ContainsKey(pageNumber) || (pageNumber >= 0 && pageNumber < m_pageRangeCount);
		}

		/// <summary>
		/// Creates and stores an empty entry when the page is absent, so the caller can always set
		/// flags on the result.
		/// </summary>
		private BinaryProcessorModeInternalFlags GetPageFlags(int pageNumber)
		{
			BinaryProcessorModeInternalFlags flags;
			if (!m_pagesToParse.TryGetValue(pageNumber, out flags))
			{
				flags = new BinaryProcessorModeInternalFlags();
				m_pagesToParse.Add(pageNumber, flags);
			}
			return flags;
		}

		internal bool FlagsNoneSet
		{
			get 
			{	
				// True when the NoneSet bits are clear in the header flags; false when no header
				// was read.
				return m_bcf.HasValue ? (m_bcf.Value & BinaryProcessorFlagsEnum.NoneSet) == 0 : false; 
			}
		}

		internal bool FlagsSaveUncompressed
		{
			get 
			{
				return m_bcf.HasValue ? (m_bcf.Value & BinaryProcessorFlagsEnum.SaveUncompressed) == BinaryProcessorFlagsEnum.SaveUncompressed : false; 
			}
		}

		internal bool FlagsForceTImageCompression
		{
			get 
			{
				// Reported only when per-page processing is off, even if the header sets the bit.
				return m_bcf.HasValue ? ((m_bcf.Value & BinaryProcessorFlagsEnum.ForceTImageCompression) == BinaryProcessorFlagsEnum.ForceTImageCompression && !FlagsPerPageProcessing) : false; 
			}
		}

		internal bool FlagsIgnoreIntegrityCheck
		{
			get 
			{
				return m_bcf.HasValue ? (m_bcf.Value & BinaryProcessorFlagsEnum.IgnoreIntegrityCheck) == BinaryProcessorFlagsEnum.IgnoreIntegrityCheck : false; 
			}
		}

		internal bool FlagsPerPageProcessing
		{
			get 
			{
				return m_bcf.HasValue ? (m_bcf.Value & BinaryProcessorFlagsEnum.PerPageProcessing) == BinaryProcessorFlagsEnum.PerPageProcessing : false; 
			}
		}

		internal int ExpectedPagesCount
		{
			get { return m_expectedPageCount.HasValue ? m_expectedPageCount.Value : -1; }
		}

		/// <summary>
		/// This class never locks on this object itself; it is handed out so that callers share one
		/// lock.
		/// </summary>
		internal object CommonLockObject
		{
			get { return m_commonLock; }
		}

		public bool IsPageDelimited
		{
			get { return m_processAnyPage; }
		}

		public int ThreadsCapacity
		{
			get { return m_threadsCapacity; }
			set { m_threadsCapacity = value; }
		}

		public bool MultiThreaded
		{
			get { return m_threaded; }
			set { m_threaded = value; }
		}

		/// <summary>
		/// Unlike the collection and range adders, this does not check IsPageInRange, so any page
		/// number is accepted.
		/// </summary>
		public bool AddSinglePageToRange(int PageNumber)
		{
			if (m_isValid == null) m_isValid = SetFlags();
			if (Convert.ToBoolean(m_isValid) && FlagsPerPageProcessing)
			{
				if (!m_pagesToParse.ContainsKey(PageNumber))
				{
					m_pagesToParse.Add (PageNumber, new BinaryProcessorModeInternalFlags());
					m_pagesToParse[PageNumber].PreviouslyParsed = false;
				}
				
				m_pagesToParse[PageNumber].ShouldParse = true;
				m_processAnyPage = true;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true whenever per-page processing is on, even if no page in the list was in
		/// range.
		/// </summary>
		public bool AddPagesCollectionToRange(List<int> PageNumbersCollection)
		{
			if (m_isValid == null) m_isValid = SetFlags();
			if (Convert.ToBoolean(m_isValid) && FlagsPerPageProcessing)
			{
				foreach(int pageNumber in PageNumbersCollection)
				{
					if (IsPageInRange(pageNumber))
					{
						GetPageFlags(pageNumber).ShouldParse = true;
						m_processAnyPage = true;
					}
				}

				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Both ends are inclusive; the start parameter itself is used as the loop counter.
		/// </summary>
		public bool AddPagesRangeToRange(int PageNumbersStartRange, int PageNumbersEndRange)
		{
			if (m_isValid == null) m_isValid = SetFlags();
			if (Convert.ToBoolean(m_isValid) && FlagsPerPageProcessing)
			{
				while (PageNumbersStartRange <= PageNumbersEndRange)
				{
					if (IsPageInRange(PageNumbersStartRange))
					{
						GetPageFlags(PageNumbersStartRange).ShouldParse = true;
						m_processAnyPage = true;
					}

					PageNumbersStartRange ++;
				}

				return true;
			}
			
			return false;
		}

		public bool ShouldProcessGivenPage(int PageNumber)
		{
			// Example: with per-page processing on and page 3 selected, page 3 passes until it is
			// marked as parsed, and page 4 never passes.
			return (!FlagsPerPageProcessing || !IsPageDelimited || ((FlagsPerPageProcessing && m_pagesToParse.ContainsKey(PageNumber) && m_pagesToParse[PageNumber].ShouldParse && !m_pagesToParse[PageNumber].PreviouslyParsed))); 
		}

		public bool ShouldProcessGivenBlock(int BlockStartPage, int BlockEndPage, int BlockType)
		{
			// For these block types, a block passes in per-page mode only when it covers a single
			// page that is selected and not yet parsed.
			if (BlockType == 0x7F000000 || BlockType == 0x11000000 || BlockType == 0x07000000 )
			{
				return (!FlagsPerPageProcessing || !IsPageDelimited || 
					((FlagsPerPageProcessing && (BlockStartPage == BlockEndPage) && m_pagesToParse.ContainsKey(BlockStartPage) && m_pagesToParse[BlockStartPage].ShouldParse && !m_pagesToParse[BlockStartPage].PreviouslyParsed)));
			}
			else if (BlockType == 0x13000000)
			{
				// The scan stops at the first page in the block already marked as parsed; the
				// block passes only if the scan ran past the end and the start page is selected
				// and unparsed. Example: for block 3 to 5 with page 4 parsed, the marker stops at
				// 4, not 6, so the result is false.
				if (FlagsPerPageProcessing && IsPageDelimited)
				{
					int startPageMarker = BlockStartPage;
					while (startPageMarker <= BlockEndPage)
					{
						if (m_pagesToParse.ContainsKey(startPageMarker))
							if (m_pagesToParse[startPageMarker].PreviouslyParsed == true)
								break;
						startPageMarker++;
					}

					bool startPage = m_pagesToParse.ContainsKey(BlockStartPage) && m_pagesToParse[BlockStartPage].ShouldParse && !m_pagesToParse[BlockStartPage].PreviouslyParsed;

					return (startPageMarker == BlockEndPage + 1 && startPage);
				}

				return true;              
			}
			else
				return true;
		}

		/// <summary>
		/// Pages that were never selected are left unchanged.
		/// </summary>
		public void SetPreviouslyParsed(int PageNumber)
		{
			if (m_pagesToParse.ContainsKey (PageNumber) && m_pagesToParse[PageNumber].ShouldParse && !m_pagesToParse[PageNumber].PreviouslyParsed)
				m_pagesToParse[PageNumber].PreviouslyParsed = true;
		}

		public void SetAllPagesAsPreviouslyParsed ()
		{
			foreach (KeyValuePair<int, BinaryProcessorModeInternalFlags> KVP in m_pagesToParse)
				if (KVP.Value.ShouldParse)
					KVP.Value.PreviouslyParsed = true;
		}

		public bool WasPagePreviouslyProcessed(int PageIndex)
		{
			return (m_pagesToParse.ContainsKey(PageIndex) ? m_pagesToParse[PageIndex].PreviouslyParsed : false);
		}

		/// <summary>
		/// With the range count at 0, only AddSinglePageToRange can add new pages afterwards;
		/// IsPageDelimited keeps its value.
		/// </summary>
		public void ClearPagesRange()
		{
			m_pagesToParse.Clear();
			m_pageRangeCount = 0;
		}

		/// <summary>
		/// Returns false if there is no source or a read falls short; in those cases, and when an
		/// exception is caught, m_isValid is not set to true.
		/// </summary>
		private bool SetFlags()
		{
			try
			{
				m_bcf = (BinaryProcessorFlagsEnum)0;
				m_processAnyPage = false;
				byte[] readBuff, readBuff2;

				if (m_idrfStream != null)
				{
					readBuff = new byte[4];
					readBuff2 = new byte[4];

					// BitConverter reads the four bytes in the machine's byte order.
					m_idrfStream.Seek(21, SeekOrigin.Begin);
					if (m_idrfStream.Read(readBuff, 0, 4) != 4)
						return false;

					m_idrfStream.Seek(57, SeekOrigin.Begin);
					if (m_idrfStream.Read(readBuff2, 0, 4) != 4)
						return false;

					m_bcf = (BinaryProcessorFlagsEnum)BitConverter.ToInt32(readBuff, 0);
					m_expectedPageCount = BitConverter.ToInt32(readBuff2, 0);

					// The page bound is taken from the header only in per-page mode.
					if (FlagsPerPageProcessing && m_expectedPageCount.Value > 0)
						m_pageRangeCount = m_expectedPageCount.Value;

					return Convert.ToBoolean(m_isValid = true);
				}
				else if (m_idrfBuffer != null)
				{
					// A buffer shorter than 61 bytes makes BitConverter throw, and the catch below
					// turns that into false.
					m_bcf = (BinaryProcessorFlagsEnum)BitConverter.ToInt32(m_idrfBuffer, 21);
					m_expectedPageCount = BitConverter.ToInt32(m_idrfBuffer, 57);

					if (FlagsPerPageProcessing && m_expectedPageCount.Value > 0)
						m_pageRangeCount = m_expectedPageCount.Value;

					return Convert.ToBoolean(m_isValid = true);
				}

				return Convert.ToBoolean(m_isValid = false);
			}
			catch (Exception)
			{
				return false;
			}
		}

	}
}

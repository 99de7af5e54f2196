/*
 * Holds a list of TFRP objects together with a compensation factor (default 1) and a generation
 * counter (starting at 0), and serializes them in the same header, primary and secondary section
 * layout as the element types. The two numbers go in the primary section. Each TFRP is stored by
 * name in the secondary section and must already be initialized in the processor when the object
 * is read back.
 */
using System;
using System.Runtime.CompilerServices;
using BRIMEVEL.General;
using System.Collections.Generic;
namespace BRIMEVEL.IDRF
{
	[Serializable]
	public sealed class TMetaClass
	{
		private List<TFRP> m_frpsl;

		private float m_compensation;

		private int m_generation;

		public float Compensation
		{
			get
			{
				return this.m_compensation;
			}
			set
			{
				this.m_compensation = value;
			}
		}

		public int Generation
		{
			get
			{
				return this.m_generation;
			}
			set
			{
				this.m_generation = value;
			}
		}

		public List<TFRP> FRPs
		{
			get
			{
				return this.m_frpsl;
			}
			set
			{
				this.m_frpsl = value;
			}
		}

		public TMetaClass() : this(1f)
		{
		}

		public TMetaClass(float Compensation)
		{
			this.m_frpsl = new List<TFRP>();
			this.m_compensation = Compensation;
			this.m_generation = 0;
		}

		/// <summary>
		/// Copies the numbers into a new object with a new list, but the list holds the same TFRP
		/// instances as this one.
		/// </summary>
		public object CreateShallowCopy()
		{
			TMetaClass result = new TMetaClass(this.m_compensation);
			result.Generation = this.m_generation;
			result.FRPs.AddRange(this.m_frpsl);
			return result;
		}

		public byte[] ToArray()
		{
			byte[] compensationBytes = BitConverter.GetBytes(this.m_compensation);
			byte[] generationBytes = BitConverter.GetBytes(this.m_generation);
			int expectedBufferLength = FRPBinaryProcessor.GetExpectedBufferLength(new byte[][]
			{
				compensationBytes,
				generationBytes
			});
			// Each name costs its UTF-16 bytes plus an 8-byte tag-and-length prefix. For example,
			// names "AB" and "C" give (4 + 8) + (2 + 8) = 22.
			int nameDataLength = 0;
			List<byte[]> nameBuffers = new List<byte[]>();
			foreach (TFRP frp in this.m_frpsl)
			{
				nameBuffers.Add(System.Text.Encoding.Unicode.GetBytes(frp.Name));
				nameDataLength += nameBuffers[nameBuffers.Count - 1].Length + 8;
			}
			// Offsets and allocation go through static FRPBinaryProcessor members. The running
			// offset is set before each section, so the allocate, header and write calls must
			// happen in this order.
			byte[] result = FRPBinaryProcessor.AllocateMemory(expectedBufferLength, nameDataLength);
			FRPBinaryProcessor.SetRunningOffset(0);
			FRPBinaryProcessor.WriteHeader(result, 83886080, expectedBufferLength, nameDataLength, 0, 0);
			FRPBinaryProcessor.SetRunningOffset(20);
			FRPBinaryProcessor.WriteDataElement(compensationBytes, result, 83951616);
			FRPBinaryProcessor.WriteDataElement(generationBytes, result, 84017152);
			FRPBinaryProcessor.SetRunningOffset(20 + expectedBufferLength);
			foreach (byte[] cValue in nameBuffers)
			{
				FRPBinaryProcessor.WriteDataElement(cValue, result, 67108864);
			}
			return result;
		}

		internal static TMetaClass FromArray(byte[] Buffer, FRPBinaryProcessor BinRes)
		{
			return TMetaClass.FromArray(Buffer, BinRes, 0, Buffer.Length);
		}

		internal static TMetaClass FromArray(byte[] Buffer, FRPBinaryProcessor BinRes, int Start, int Count)
		{
			// Rejects a null buffer, a window shorter than the 20-byte header, a window running
			// past the buffer, or a wrong type tag.
			if (Buffer == null || Count < 20 || Start < 0 || Count > Buffer.Length - Start || BitConverter.ToInt32(Buffer, Start) != 83886080)
			{
				return null;
			}
			int primaryLength = BitConverter.ToInt32(Buffer, Start + 4);
			int secondaryLength = BitConverter.ToInt32(Buffer, Start + 8);
			if (primaryLength < 0 || secondaryLength < 0 || primaryLength > Count - 20 || secondaryLength > Count - 20 - primaryLength)
			{
				return null;
			}
			int primaryEnd = primaryLength + Start + 20;
			int secondaryEnd = secondaryLength + primaryEnd;
			if (primaryLength + secondaryLength > 0)
			{
				float? compensation = null;
				int? generation = null;
				List<TFRP> frps = new List<TFRP>();
				int offset = Start + 20;
				// Scanning stops at a zero tag or when fewer than 8 bytes remain. An element that
				// overruns its section aborts with null, and unknown tags are skipped by their
				// length.
				while (offset < primaryEnd)
				{
					if (primaryEnd - offset < 8)
					{
						break;
					}
					int length = 0;
					int tag = BitConverter.ToInt32(Buffer, offset);
					if (tag != 0 && !TMetaClass.IsElementInBounds(Buffer, offset, primaryEnd))
					{
						return null;
					}
					bool done = false;
					switch (tag)
					{
					case 0:
						done = true;
						break;
					case 83951616:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length >= 4)
						{
							compensation = new float?(BitConverter.ToSingle(Buffer, offset + 8));
						}
						break;
					}
					case 84017152:
					{
						length = BitConverter.ToInt32(Buffer, offset + 4);
						if (length >= 4)
						{
							generation = new int?(BitConverter.ToInt32(Buffer, offset + 8));
						}
						break;
					}
					default:
						length = BitConverter.ToInt32(Buffer, offset + 4);
						break;
					}
					if (done)
					{
						break;
					}
					offset += length + 8;
				}
				int referenceOffset = primaryEnd;
				while (referenceOffset < secondaryEnd)
				{
					if (secondaryEnd - referenceOffset < 8)
					{
						break;
					}
					int referenceLength = 0;
					int referenceTag = BitConverter.ToInt32(Buffer, referenceOffset);
					if (referenceTag != 0 && !TMetaClass.IsElementInBounds(Buffer, referenceOffset, secondaryEnd))
					{
						return null;
					}
					bool referencesDone = false;
					switch (referenceTag)
					{
					case 0:
						referencesDone = true;
						break;
					case 67108864:
					{
						referenceLength = BitConverter.ToInt32(Buffer, referenceOffset + 4);
						if (referenceLength != 0)
						{
							string sName = System.Text.Encoding.Unicode.GetString(Buffer, referenceOffset + 8, referenceLength);
							// Unlike the element types, a TFRP that is not yet initialized cannot
							// be deferred, so one missing name makes the whole result null.
							if (!BinRes.ContainsInitializedEntry(sName))
							{
								return null;
							}
							frps.Add(BinRes.GetReference(sName) as TFRP);
						}
						break;
					}
					default:
						referenceLength = BitConverter.ToInt32(Buffer, referenceOffset + 4);
						break;
					}
					if (referencesDone)
					{
						break;
					}
					referenceOffset += referenceLength + 8;
				}
				// Compensation and generation are both required. An object with an empty list is
				// still valid.
				if (compensation.HasValue && generation.HasValue)
				{
					TMetaClass tMetaClass = new TMetaClass(Convert.ToSingle(compensation));
					tMetaClass.Generation = Convert.ToInt32(generation);
					tMetaClass.FRPs = frps;
					return tMetaClass;
				}
			}
			return null;
		}

		/// <summary>
		/// The length must be non-negative and must fit after the 8-byte prefix before end. For
		/// example, at offset 20 with end 40, the length may be at most 12.
		/// </summary>
		private static bool IsElementInBounds(byte[] buffer, int offset, int end)
		{
			int length = BitConverter.ToInt32(buffer, offset + 4);
			return length >= 0 && length <= end - offset - 8;
		}
	}
}

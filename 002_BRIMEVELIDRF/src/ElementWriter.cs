#region UsingDirectives

using System;
using System.Text;
using System.IO;
using System.IO.Compression;

#endregion UsingDirectives

namespace BRIMEVEL.IDRF
{
    internal class ElementWriter
    {
        #region FieldsRegion

        int m_runningOffset;

        #endregion FieldsRegion

        #region ExternalMethodsRegion

        internal ElementWriter()
        {
            m_runningOffset = 0;
        }

        #endregion //ExternalMethodsRegion

        #region HelperMethodsRegion

        internal void SetRunningOffset(int Offset)
        {
            m_runningOffset = Offset;
        }

        internal void WriteHeader(
            byte[] Destination,
            int Type,
            int InternalsLength,
            int ReferencesLength,
            int Reserved1,
            int Reserved2)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(Type), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(InternalsLength), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(ReferencesLength), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(Reserved1), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(Reserved2), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
        }

        internal void WriteHeader(
            MemoryStream Buffer,
            int Type,
            int InternalsLength,
            int ReferencesLength,
            int Reserved1,
            int Reserved2)
        {
            Buffer.Write(BitConverter.GetBytes(Type), 0, 4);
            Buffer.Write(BitConverter.GetBytes(InternalsLength), 0, 4);
            Buffer.Write(BitConverter.GetBytes(ReferencesLength), 0, 4);
            Buffer.Write(BitConverter.GetBytes(Reserved1), 0, 4);
            Buffer.Write(BitConverter.GetBytes(Reserved2), 0, 4);
        }

        internal void WriteDataElement(byte[] Source, byte[] Destination, int Type)
        {
            if (Source.Length == 0) return;
            Buffer.BlockCopy(BitConverter.GetBytes(Type), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(Source.Length), 0, Destination, m_runningOffset, 4);
            m_runningOffset += 4;
            Buffer.BlockCopy(Source, 0, Destination, m_runningOffset, Source.Length);
            m_runningOffset += Source.Length;
        }

        internal void WriteDataElement(byte[] Source, System.IO.MemoryStream DestinationStream, int Type)
        {
            if (Source.Length == 0) return;
            DestinationStream.Write(BitConverter.GetBytes(Type), 0, 4);
            DestinationStream.Write(BitConverter.GetBytes(Source.Length), 0, 4);
            DestinationStream.Write(Source, 0, Source.Length);
        }

        internal void WriteDataElement(MemoryStream SourceStream, MemoryStream DestinationStream, int Type)
        {
            if (SourceStream.Length == 0) return;
            DestinationStream.Write(BitConverter.GetBytes(Type), 0, 4);
            DestinationStream.Write(BitConverter.GetBytes(SourceStream.Length), 0, 4);
            SourceStream.WriteTo(DestinationStream);
        }

        internal void WriteCompressedElement(
            MemoryStream DestinationStream,
            int TypeBlock,
            int TypeData,
            int Reserved1,
            int Reserved2,
            params byte[][] SourceData)
        {
            if (SourceData == null || SourceData.Length == 0 || DestinationStream == null)
                return;
            byte[] buffer = null;
            if (SourceData.Length == 1) buffer = SourceData[0];
            else
            {
                int length = 0;
                foreach (byte[] data in SourceData)
                    length += data.Length;
                buffer = new byte[length];
                int Index = 0;
                foreach (byte[] data in SourceData)
                {
                    Buffer.BlockCopy(data, 0, buffer, Index, data.Length);
                    Index += data.Length;
                }
            }
            DeflateStream deflate = new DeflateStream(DestinationStream, CompressionMode.Compress, true);
            long headerPosition = DestinationStream.Position;
            DestinationStream.Seek(28, SeekOrigin.Current);
            deflate.Write(buffer, 0, buffer.Length);
            deflate.Flush();
            deflate.Close();
            long dataPosition = DestinationStream.Position;
            DestinationStream.Seek(headerPosition, SeekOrigin.Begin);
            WriteHeader(DestinationStream, TypeBlock, Convert.ToInt32(dataPosition - headerPosition - 20), 0, Reserved1, Reserved2);
            DestinationStream.Write(BitConverter.GetBytes(TypeData), 0, 4);
            DestinationStream.Write(BitConverter.GetBytes(dataPosition - headerPosition - 20 - 8), 0, 4);
            DestinationStream.Seek(dataPosition, SeekOrigin.Begin);
        }

        internal void WriteCompressedElement(
            MemoryStream DestinationStream,
            int TypeBlock,
            int TypeData,
            int Reserved1,
            int Reserved2,
            MemoryStream SourceStream)
        {
            if (SourceStream == null || DestinationStream == null)
                return;
            DeflateStream deflate = new DeflateStream(DestinationStream, CompressionMode.Compress, true);
            long headerPosition = DestinationStream.Position;
            DestinationStream.Seek(28, SeekOrigin.Current);
            SourceStream.WriteTo(deflate);
            deflate.Flush();
            deflate.Close();
            long dataPosition = DestinationStream.Position;
            DestinationStream.Seek(headerPosition, SeekOrigin.Begin);
            WriteHeader(DestinationStream, TypeBlock, Convert.ToInt32(dataPosition - headerPosition - 20), 0, Reserved1, Reserved2);
            DestinationStream.Write(BitConverter.GetBytes(TypeData), 0, 4);
            DestinationStream.Write(BitConverter.GetBytes(dataPosition - headerPosition - 20 - 8), 0, 4);
            DestinationStream.Seek(dataPosition, SeekOrigin.Begin);
        }

        internal byte[] AllocateMemory(params byte[][] Data)
        {
            int length = 0;
            foreach (byte[] buffer in Data)
                length += buffer.Length + 8;
            return new byte[20 + length];
        }

        internal byte[] AllocateMemory(int InternalsLength, int ReferencesLength)
        {
            return new byte[20 + InternalsLength + ReferencesLength];
        }

        internal int GetExpectedBufferLength(params byte[][] Buffer)
        {
            int length = 0;
            foreach (byte[] data in Buffer)
                if (data.Length != 0)
                    length += data.Length + 8;
            return length;
        }
        #endregion //HelperMethodsRegion
    }
}

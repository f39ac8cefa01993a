using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// Builds an IPC message body. Numbers are little-endian; an ANSI string is a UInt32 byte count
    /// followed by the bytes in the system ANSI code page (Encoding.Default); a salt is 16 random
    /// bytes followed by the SHA-256 of those bytes and the UTF-8 secret (IPCBufferReader.PopSalt
    /// checks it). IPCClient/IPCServer send the body as one frame.
    /// </summary>
    public class StreamBuffer : IDisposable
    {
        public const int SaltLength = 16;

        private MemoryStream m_stream = new MemoryStream();
        private BinaryWriter m_writer;

        public StreamBuffer()
        {
            m_writer = new BinaryWriter(m_stream);
        }

        public void AddInt16(short value)
        {
            m_writer.Write(value);
        }

        public void AddUInt16(ushort value)
        {
            m_writer.Write(value);
        }

        public void AddInt32(int value)
        {
            m_writer.Write(value);
        }

        public void AddUInt32(uint value)
        {
            m_writer.Write(value);
        }

        public void AddAnsiStr(string value)
        {
            byte[] bytes = Encoding.Default.GetBytes(value ?? string.Empty);
            m_writer.Write((uint)bytes.Length);
            m_writer.Write(bytes);
        }

        public void AddSalt(string secret)
        {
            byte[] salt = new byte[SaltLength];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            m_writer.Write(salt);
            m_writer.Write(HashSalt(salt, secret));
        }

        internal static byte[] HashSalt(byte[] salt, string secret)
        {
            byte[] s = Encoding.UTF8.GetBytes(secret ?? string.Empty);
            byte[] data = new byte[salt.Length + s.Length];
            Buffer.BlockCopy(salt, 0, data, 0, salt.Length);
            Buffer.BlockCopy(s, 0, data, salt.Length, s.Length);
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        public int Length
        {
            get { return (int)m_stream.Length; }
        }

        public byte[] ToArray()
        {
            m_writer.Flush();
            return m_stream.ToArray();
        }

        public void Dispose()
        {
            m_writer.Close();
        }
    }

    /// <summary>
    /// Reads an IPC message body written by StreamBuffer, front to back. Reading past the end throws
    /// EndOfStreamException.
    /// </summary>
    public class IPCBufferReader
    {
        private BinaryReader m_reader;

        public IPCBufferReader(byte[] buffer)
        {
            m_reader = new BinaryReader(new MemoryStream(buffer, false));
        }

        public short PopInt16()
        {
            return m_reader.ReadInt16();
        }

        public int PopInt32()
        {
            return m_reader.ReadInt32();
        }

        public uint PopUInt32()
        {
            return m_reader.ReadUInt32();
        }

        public string PopAnsiStr()
        {
            int length = (int)m_reader.ReadUInt32();
            byte[] bytes = m_reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            return Encoding.Default.GetString(bytes);
        }

        /// <summary>
        /// Reads a salt written by AddSalt; true when it was made with this secret.
        /// </summary>
        public bool PopSalt(string secret)
        {
            byte[] salt = m_reader.ReadBytes(StreamBuffer.SaltLength);
            byte[] hash = m_reader.ReadBytes(32);
            if (salt.Length != StreamBuffer.SaltLength || hash.Length != 32)
            {
                throw new EndOfStreamException();
            }
            byte[] expected = StreamBuffer.HashSalt(salt, secret);
            for (int i = 0; i < expected.Length; i++)
            {
                if (expected[i] != hash[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}

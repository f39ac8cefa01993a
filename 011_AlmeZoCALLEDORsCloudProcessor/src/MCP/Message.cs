using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Keys of the suspicious-object report fields carried in an MCP message.
    /// </summary>
    public enum McpKeySet
    {
        SO_TYPE = 1,
        SO_DATA = 2,
        SO_KEY = 3,
        SO_RISK_LEVEL = 4,
        SO_SCAN_ACTION = 5,
        SO_NOTES = 6,
        SO_URL_CORRELATION_KEY = 7,
        SO_EXPIRED_DATE = 8,
    }

    public enum DataType : byte
    {
        TYPE_STRING = 1,
        TYPE_UINT32 = 2,
        TYPE_UINT16 = 3,
    }

    /// <summary>
    /// The MCP key and value type that one report element is sent as.
    /// </summary>
    public class McpKeyTypeInfo
    {
        public McpKeySet McpKey;
        public DataType McpDataType;

        public McpKeyTypeInfo(McpKeySet key, DataType dataType)
        {
            McpKey = key;
            McpDataType = dataType;
        }
    }

    /// <summary>
    /// One MCP message: typed values under numeric keys, in the order they were added. On the
    /// wire: UInt32 item count, then per item UInt16 key, byte type and the value (string: UInt32
    /// byte length and UTF-8 bytes; numbers little-endian).
    /// </summary>
    public class Message
    {
        private readonly List<KeyValuePair<int, object>> m_items = new List<KeyValuePair<int, object>>();

        public int Count
        {
            get { return m_items.Count; }
        }

        public void Add(int key, string value)
        {
            m_items.Add(new KeyValuePair<int, object>(key, value));
        }

        public void Add(int key, uint value)
        {
            m_items.Add(new KeyValuePair<int, object>(key, value));
        }

        public void Add(int key, ushort value)
        {
            m_items.Add(new KeyValuePair<int, object>(key, value));
        }

        public void WriteTo(BinaryWriter writer)
        {
            writer.Write((uint)m_items.Count);
            foreach (KeyValuePair<int, object> item in m_items)
            {
                writer.Write((ushort)item.Key);
                if (item.Value is string)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes((string)item.Value);
                    writer.Write((byte)DataType.TYPE_STRING);
                    writer.Write((uint)bytes.Length);
                    writer.Write(bytes);
                }
                else if (item.Value is uint)
                {
                    writer.Write((byte)DataType.TYPE_UINT32);
                    writer.Write((uint)item.Value);
                }
                else
                {
                    writer.Write((byte)DataType.TYPE_UINT16);
                    writer.Write((ushort)item.Value);
                }
            }
        }
    }
}

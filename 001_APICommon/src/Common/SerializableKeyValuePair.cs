using System;

namespace APICommon.Common
{
    /// <summary>
    /// Key/value pair with settable members, so XmlSerializer can write and read it
    /// (System.Collections.Generic.KeyValuePair is read-only to it).
    /// </summary>
    [Serializable]
    public class SerializableKeyValuePair<TKey, TValue>
    {
        public TKey Key { get; set; }

        public TValue Value { get; set; }

        public SerializableKeyValuePair()
        {
        }

        public SerializableKeyValuePair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }
}

/*
 * Makes deep copies by serializing an object and reading it back, either through an in-memory
 * binary stream or through SerializerHelper's XML string methods.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Core
{
    public static class ObjectCopier
    {

        /// <summary>
        /// Perform a deep copy of the object via serialization.
        /// </summary>
        public static T Clone<T>(T source)
        {
            // The check uses the static type T and runs before the null check, so a
            // non-serializable T throws even for a null source.
            if (!typeof (T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable", "source");
            }

            if (ReferenceEquals(source, null)) return default(T);

            IFormatter formatter = new BinaryFormatter();

            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                // Rewinds the stream, since Serialize leaves the position at the end and
                // Deserialize reads from the current position.
                stream.Seek(0, SeekOrigin.Begin);
                return (T) formatter.Deserialize(stream);
            }
        }


        public static T CloneViaXml<T>(T source)
        {
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable", "source");
            }

            if (ReferenceEquals(source, null)) return default(T);

            return SerializerHelper.DeserializeFromXml<T>(SerializerHelper.SerializeToXml(source));
        }
    }
}

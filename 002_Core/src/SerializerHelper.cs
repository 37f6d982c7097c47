/*
 * Converts objects to and from binary form (in a file or as a base64 string) and to and from XML
 * strings, logging through log4net. Failure handling differs by method. File serialization lets
 * exceptions reach the caller. The string and file deserializers log and return null or
 * default(T). XML serialization logs and returns null, while XML deserialization logs and
 * rethrows. Before XML is parsed, RemoveInvalidXmlContent strips characters XML cannot hold and a
 * fixed set of control-character references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using System.Runtime.Serialization.Formatters.Binary;
using APICommon.Common;

namespace Core
{
    public static class SerializerHelper
    {
        /// <summary>
        /// One logger named after this class, shared by all methods.
        /// </summary>
        private readonly static ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Serialize(string filename, Object objectToSerialize)
        {
            if (objectToSerialize == null)
            {
                throw new ArgumentNullException("objectToSerialize cannot be null");
            }

            Stream stream = null;
            try
            {
                // FileMode.Create truncates an existing file or creates a new one; errors from
                // opening or serializing propagate, and finally still closes the stream.
                stream = File.Open(filename, FileMode.Create);
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, objectToSerialize);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        public static String SerializeToString(Object objectToSerialize)
        {
            if (objectToSerialize == null)
            {
                throw new ArgumentNullException("objectToSerialize cannot be null");
            }

            try
            {
                using (var stream = new MemoryStream())
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(stream, objectToSerialize);
                    stream.Flush();
                    // ToArray copies the whole buffer regardless of stream position, and base64
                    // makes the bytes text-safe; DeserializeFromString reverses this.
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed binary serializing [" + ex.ExtractExceptionInfo(false) + "]");
            }
            // Null here means serialization failed; a null input throws instead of reaching this
            // line.
            return null;
        }

        public static T Deserialize<T>(String filename)
        {
            // Any failure returns default(T), null for reference types and zero for numbers, which
            // a caller cannot tell apart from a stored default value.
            T ret = default(T);
            Stream stream = null;
            try
            {
                // FileMode.Open throws when the file is missing; the catch below logs it and
                // default(T) is returned.
                stream = File.Open(filename, FileMode.Open);
                BinaryFormatter formatter = new BinaryFormatter();
                ret = (T)formatter.Deserialize(stream);
            }
            catch (Exception ex)
            {
                LogWriter.Error(String.Format("Failed deserialising [{0}]", ex.Message));
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return ret;
        }

        public static T DeserializeFromString<T>(String stringToDeserialize)
        {
            T ret = default(T);
            try
            {
                // Null or non-base64 input makes FromBase64String throw, which is caught, logged,
                // and turned into default(T).
                using (var stream = new MemoryStream(Convert.FromBase64String(stringToDeserialize)))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    ret = (T) formatter.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed binary deserializing [" + ex.ExtractExceptionInfo(false) + "]");
            }
            return ret;
        }

	    public static string SerializeToXml<T>(T value)
	    {
            if (value != null)
            {
                LogWriter.Debug("Serializing object [" + value.GetType() + "] to XML");
            }
            else
            {
                LogWriter.Warn("Attempt to serialize null object to XML");
            }

            StringWriter sw = new StringWriter();

            // The serializer is built for the static type T outside the try, so a type
            // XmlSerializer cannot handle throws to the caller instead of returning null.
            var xmlser = new XmlSerializer(typeof(T));

            try
            {
                xmlser.Serialize(sw, value);
                // StringWriter reports UTF-16, so the XML declaration in the returned string names
                // that encoding.
                return sw.ToString();
            }
            catch (Exception ex)
            {
                LogWriter.Error(ex.ExtractExceptionInfo("Failed serializing object",true));
                return null;
            }
	    }
        
        internal static T DeserializeFromXml<T>(string xml)
	    {
            // A null xml throws here, before the try block and its logging.
            LogWriter.Debug("Deserializing XMLLength[" + xml.Length + "] to object [" + typeof(T) + "]");

            try
	        {
                XmlSerializer xmlser = new XmlSerializer(typeof(T));
                var sr = new StringReader(RemoveInvalidXmlContent(xml));
                return (T)xmlser.Deserialize(sr);
	        }
	        catch (Exception ex)
	        {
                LogWriter.Error(ex.ExtractExceptionInfo("Failed deserializing object", true));
                // Rethrows with the original stack, so callers such as ObjectCopier.CloneViaXml
                // see the exception rather than a null.
                throw;
	        }
        }

        /// <summary>
        /// Deletes hexadecimal character references for code points 0x0 through 0x1F except 0x9 and
        /// 0xD; decimal or zero-padded forms are not matched.
        /// </summary>
        static string RemoveInvalidXmlEntities(string xml)
        {
            List<String> entityList = new List<string>();

            entityList.Add("&#x0;");
            entityList.Add("&#x1;");
            entityList.Add("&#x2;");
            entityList.Add("&#x3;");
            entityList.Add("&#x4;");
            entityList.Add("&#x5;");
            entityList.Add("&#x6;");
            entityList.Add("&#x7;");
            entityList.Add("&#x8;");
            entityList.Add("&#xA;");
            entityList.Add("&#xB;");
            entityList.Add("&#xC;");
            entityList.Add("&#xE;");
            entityList.Add("&#xF;");
            entityList.Add("&#x10;");
            entityList.Add("&#x11;");
            entityList.Add("&#x12;");
            entityList.Add("&#x13;");
            entityList.Add("&#x14;");
            entityList.Add("&#x15;");
            entityList.Add("&#x16;");
            entityList.Add("&#x17;");
            entityList.Add("&#x18;");
            entityList.Add("&#x19;");
            entityList.Add("&#x1A;");
            entityList.Add("&#x1B;");
            entityList.Add("&#x1C;");
            entityList.Add("&#x1D;");
            entityList.Add("&#x1E;");
            entityList.Add("&#x1F;");

            String retVal = xml;

            foreach (var entity in entityList)
            {
                // For "&#x1A;" the four replacements remove "&#x1A;", "&#X1a;", "&#x1a;" and
                // "&#X1A;", covering both cases of the x and of the hex digits.
                retVal = retVal.Replace(entity, "");
                retVal = retVal.Replace(entity.ToLower().Replace("x", "X"), "");
                retVal = retVal.Replace(entity.ToLower(), "");
                retVal = retVal.Replace(entity.ToUpper(), "");
            }

            return retVal;
        }

        static string RemoveInvalidXmlCharacters(string text)
        {
            // Filters each UTF-16 code unit on its own; surrogate halves fail IsXmlChar, so
            // characters outside the Basic Multilingual Plane are dropped too.
            return new string(text.Where(ch => XmlConvert.IsXmlChar(ch)).ToArray());
        }

        static string RemoveInvalidXmlContent(string xml)
        {
            // Raw characters are stripped first, then escaped references, so neither form reaches
            // the XmlSerializer parser.
            return RemoveInvalidXmlEntities(RemoveInvalidXmlCharacters(xml));
        }
    }
}

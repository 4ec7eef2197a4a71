/*
 * Converts objects to and from XML or JSON text and streams with the framework's data contract
 * serializers. Each operation takes a writer Action<Stream,T> or reader Func<Stream,T>; the Xml
 * and Json methods only choose WriteObjectAsXml/Json or ReadObjectFromXmlStream/JsonStream. String
 * forms go through an in-memory stream and use UTF-8 in both directions. A new serializer is built
 * for typeof(T) on each call.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SomeKit.Persistence;
using System.Diagnostics;

namespace SomeKit.Serialization
{
    public static class SerializationHelper
    {
        #region -- Stream serialization


        public static void WriteObjectAsXml<T>(Stream s, T obj)
        {
            // The contract comes from the static type T, not obj's runtime type, so a derived
            // object passed as its base type is written against the base contract.
            var serializer = new DataContractSerializer(typeof(T));
            serializer.WriteObject(s, obj);
        }

        public static void WriteObjectAsJson<T>(Stream s, T obj)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            serializer.WriteObject(s, obj);
        }


        #endregion

        #region -- Deserialization

        /// <summary>
        /// Only runs the reader. The stream stays open and at wherever the reader stopped; the
        /// caller keeps ownership of it.
        /// </summary>
        public static T DeserializeFromStream<T>(Stream stream, Func<Stream, T> objectReader)
        {
            return objectReader(stream);
        }

        public static T DeserializeFromXmlStream<T>(Stream stream)
        {
            return DeserializeFromStream<T>(stream, SerializationHelper.ReadObjectFromXmlStream<T>);
        }

        public static T DeserializeFromJSonStream<T>(Stream stream)
        {
            return DeserializeFromStream<T>(stream, SerializationHelper.ReadObjectFromJsonStream<T>);
        }
        #endregion

        #region -- Serialization

        public static string Serialize<T>(this T obj, Action<Stream, T> objectWriter)
        {
            using (var stream = new MemoryStream())
            {
                obj.SerializeToStream<T>(stream, objectWriter);

                // The writer leaves the position at the end of the data; without rewinding,
                // ReadToEnd would return an empty string.
                stream.Seek(0, SeekOrigin.Begin);
                // Reading as UTF-8 matches the GetBytes call in Deserialize, so SerializeXml
                // output can be passed straight to DeserializeXml.
                StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                return reader.ReadToEnd();
            }
        }

        public static string SerializeXml<T>(this T obj)
        {
            return obj.Serialize(SerializationHelper.WriteObjectAsXml<T>);
        }

        public static string SerializeJson<T>(this T obj)
        {
            return obj.Serialize(SerializationHelper.WriteObjectAsJson<T>);
        }

        public static void SerializeToStream<T>(this T obj, Stream stream, Action<Stream, T> objectWriter)
        {
            // Writes at the stream's current position and neither rewinds nor closes the stream.
            objectWriter(stream, obj);
        }

        public static void SerializeAsXmlToStream<T>(this T obj, Stream stream)
        {
            obj.SerializeToStream(stream, SerializationHelper.WriteObjectAsXml<T>);
        }

        public static void SerializeAsJSonToStream<T>(this T obj, Stream stream)
        {
            obj.SerializeToStream(stream, SerializationHelper.WriteObjectAsJson<T>);
        }

        #endregion

        #region -- Deserialization

        public static T Deserialize<T>(this string graph, Func<Stream, T> objectReader)
        {
            // The whole string is encoded into a fresh MemoryStream, so the reader always starts
            // at position 0.
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(graph)))
            {
                return objectReader(stream);
            }
        }

        public static T DeserializeXml<T>(this string graph)
        {
            return graph.Deserialize(SerializationHelper.ReadObjectFromXmlStream<T>);
        }

        public static T DeserializeJson<T>(this string graph)
        {
            return graph.Deserialize(SerializationHelper.ReadObjectFromJsonStream<T>);
        }

        public static T ReadObjectFromXmlStream<T>(Stream s)
        {
            var serializer = new DataContractSerializer(typeof(T));
            var obj = serializer.ReadObject(s);

            // Debug.Assert runs only in Debug builds; in release the cast below is the only type
            // check and throws InvalidCastException on a mismatch.
            Debug.Assert(obj.GetType().IsAssignableFrom(typeof(T)));

            return (T)obj;
        }

        public static T ReadObjectFromJsonStream<T>(Stream s)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            var obj = serializer.ReadObject(s);

            Debug.Assert(obj.GetType().IsAssignableFrom(typeof(T)));

            return (T)obj;
        }

        #endregion
    }
}

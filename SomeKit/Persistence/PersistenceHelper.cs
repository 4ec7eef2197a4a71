/*
 * Saves an object to a file path and loads it back, with the format set by a writer or reader
 * delegate. The Xml and Json methods just pass the matching SerializationHelper stream method to
 * the generic Save or Load. Each call opens its own FileStream and disposes it once the delegate
 * returns.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using SomeKit.Serialization;

namespace SomeKit.Persistence
{
    public static class PersistenceHelper
    {
        public static void SaveAsXml<T>(this T obj, string path)
        {
            obj.Save(path, SerializationHelper.WriteObjectAsXml<T>);
        }

        public static T LoadAsXml<T>(string path)
        {
            return Load<T>(path, SerializationHelper.ReadObjectFromXmlStream<T>);
        }

        public static void Save<T>(this T obj, string path, Action<Stream, T> objectWriter)
        {
            // FileMode.Create truncates an existing file first, so a writer that throws leaves the
            // old contents gone and the file partly written.
            using (FileStream s = new FileStream(path, FileMode.Create))
            {
                objectWriter(s, obj);
            }

        }

        public static T Load<T>(string path, Func<Stream, T> objectReader)
        {
            // FileMode.Open throws if the file does not exist, before the reader is called.
            using (FileStream s = new FileStream(path, FileMode.Open))
            {
                return objectReader(s);
            }

        }

        public static void SaveAsJson<T>(this T obj, string path)
        {
            obj.Save(path, SerializationHelper.WriteObjectAsJson<T>);
        }

        public static T LoadAsJson<T>(string path)
        {
            return Load<T>(path, SerializationHelper.ReadObjectFromJsonStream<T>);
        }
    }
}

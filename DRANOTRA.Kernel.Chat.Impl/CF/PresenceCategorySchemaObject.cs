/*
 * Holds one schema-generated category object, created by reflection from a given type, and turns
 * it into indented XML. Derived constructors fill in the fields of categoryObject after this
 * constructor has run; ToXML is then called to get the markup. Failures are swallowed at both
 * stages, and callers tell them apart by the return value.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Rtc.Sdk.Categories.Routing;

namespace DRANOTRA.Kernel.Chat.Impl.CF
{
    public class PresenceCategorySchemaObject
    {
        protected object categoryObject = null;

        public PresenceCategorySchemaObject(Type type)
        {
            try
            {
                // If creation fails, categoryObject stays null and ToXML later returns null.
                categoryObject = type.Assembly.CreateInstance(type.FullName);
            }
            catch
            {
            }
        }

        public string ToXML()
        {
            // A null result means no object was created. An empty string, the initial value below,
            // means serialization threw.
            if (categoryObject == null)
                return null;

            string categoryXMLSchema = string.Empty;
            Type t = categoryObject.GetType();
            // A routingtype instance is serialized with a serializer built for the routingtype
            // type itself.
            if (categoryObject is routingtype)
                t = typeof(routingtype);

            try
            {
                using (StringWriter stringWriter = new StringWriter())
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.OmitXmlDeclaration = true;
                    settings.NewLineOnAttributes = true;
                    settings.IndentChars = "    ";
                    settings.Indent = true;
                    using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
                    {
                        XmlSerializer ser = new XmlSerializer(t);
                        ser.Serialize(xmlWriter, categoryObject);
                        xmlWriter.Flush();
                        xmlWriter.Close();
                    }

                    stringWriter.Flush();
                    stringWriter.Close();
                    
                    // The text is read only after the XmlWriter has been closed, so all of its
                    // buffered output has reached the StringWriter.
                    categoryXMLSchema = stringWriter.ToString();
                }
            }
            catch
            {
            }

            return categoryXMLSchema;
        }
    }
}

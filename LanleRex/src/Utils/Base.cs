/*
 * Turn any object XmlSerializer can handle into XML text.
 */
using System.IO;
using System.Xml.Serialization;

namespace LanleRex.Utils
{
    public static class Base
    {
        public static string SerializeToXmlString<T>(T model)
        {
            var serializer = new XmlSerializer(typeof(T));

            // StringWriter works in UTF-16, so the written XML declaration names utf-16 as its
            // encoding.
            using var stringWriter = new StringWriter();

            serializer.Serialize(stringWriter, model);

            return stringWriter.ToString();
        }
    }
}

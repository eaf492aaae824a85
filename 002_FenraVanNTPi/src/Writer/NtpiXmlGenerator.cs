/*
 * Produces the compact UTF-8 XML payloads stored in the container's regions. These are a file
 * index with one file element per entry, and empty single-element documents used as default region
 * bodies. Both kinds omit the XML declaration, byte-order mark and indentation, so the bytes
 * contain only the markup.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using FenraVan.NTPi.Models;

namespace FenraVan.NTPi.Writer;

internal static class NtpiXmlGenerator
{
    public static byte[] GenerateFileIndexXml(IEnumerable<FileEntry> entries)
    {
        using MemoryStream ms = new MemoryStream(4096);
        XmlWriterSettings settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = false,
            OmitXmlDeclaration = true,
            ConformanceLevel = ConformanceLevel.Auto
        };

        // The writer is disposed before ToArray runs, so its buffered output is flushed into the
        // stream first.
        using (XmlWriter xw = XmlWriter.Create(ms, settings))
        {
            xw.WriteStartElement("root");
            // Elements follow the order of the given entries, which the region builder supplies in
            // Region 6 order.
            foreach (FileEntry entry in entries)
            {
                xw.WriteStartElement("file");
                xw.WriteAttributeString("Name", entry.Name);
                xw.WriteAttributeString("OriginalLength", entry.OriginalLength.ToString());
                xw.WriteAttributeString("Length", entry.Length.ToString());
                xw.WriteAttributeString("FileSha256Hash", entry.FileSha256Hash);
                xw.WriteAttributeString("KeyIndex", entry.KeyIndex.ToString());
                xw.WriteAttributeString("Offset", entry.Offset.ToString());
                xw.WriteEndElement();
            }
            xw.WriteEndElement();
        }

        return ms.ToArray();
    }

    public static byte[] GenerateMinimalXml(string rootElement)
    {
        using MemoryStream ms = new MemoryStream(64);
        XmlWriterSettings settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = false,
            OmitXmlDeclaration = true,
            ConformanceLevel = ConformanceLevel.Auto
        };

        // The same dispose-before-ToArray order applies here, so the returned bytes hold the
        // complete element.
        using (XmlWriter xw = XmlWriter.Create(ms, settings))
        {
            xw.WriteStartElement(rootElement);
            xw.WriteEndElement();
        }
        return ms.ToArray();
    }
}

/*
 * Builds a named point-list entry with an optional style, either from a PointListEntry XML element
 * or from a spreadsheet row. Both paths refuse an entry without a name by throwing
 * InvalidDataException.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ClosedXML.Excel;

namespace BriviFen
{
    public class PointListEntry
    {
        public string Name;
        public string Style;
        public bool Imported;

        public PointListEntry(XmlNode PointListEntryNode)
        {
            // Other element names are rejected before any attribute is read; a present but empty
            // name attribute fails the same way as a missing one.
            if (PointListEntryNode.Name != "PointListEntry")
            {
                throw new InvalidDataException("Invalid Point List Entry Node");
            }

            Name = "";
            XmlAttribute nameAtt = PointListEntryNode.Attributes["name"];
            if (nameAtt != null)
            {
                Name = nameAtt.Value;
            }

            if (string.IsNullOrEmpty(Name))
            {
                throw new InvalidDataException("Invalid Point List Entry Node");
            }

            Style = "";
            XmlAttribute styleAtt = PointListEntryNode.Attributes["style"];
            if (styleAtt != null)
            {
                Style = styleAtt.Value;
            }
        }

        public PointListEntry(IXLRow PointNameRow)
        {
            Name = "";
            Style = "";
            Imported = false;

            // ClosedXML cells are 1-based, so column 1 is the name and column 2 the style.
            Name = PointNameRow.Cell(1).Value.ToString();
            Style = PointNameRow.Cell(2).Value.ToString();

            if (Name == "")
            {
                if (Style != "")
                {
                    throw new InvalidDataException("Invalid Point Name row, no Point Name");
                }
                else
                {
                    // A row with both cells empty throws with an empty message, unlike a row that
                    // has a style but no name.
                    throw new InvalidDataException("");   
                }
            }
        }
    }
}

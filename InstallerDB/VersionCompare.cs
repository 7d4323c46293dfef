/*
 * Orders XML elements by their version attribute using Common.Compare, so a sort can put elements
 * into version order. Each element must carry a version attribute, or Value is read from null.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace InstallerDB
{
    public class VersionCompare : IComparer<XElement>
    {
        public int Compare(XElement x, XElement y)
        {
            string fieldName = "version";
            return Common.Compare(x.Attribute(fieldName).Value, y.Attribute(fieldName).Value);
        }
    }
}

/*
 * Reads values out of license server XML replies: the locking criteria, one attribute of a named
 * feature, and all license keys joined into text. Each method searches by element name anywhere in
 * the document. When nothing matches, they return null or an empty string rather than throwing.
 */
using System.Linq;
using System.Xml.Linq;

namespace LicensingShared
{
    public class SharedXmlHelpers
    {
        public static string GetLockingCriteria(XDocument xmlDoc)
        {
            var commonLicenseAttributes = xmlDoc.Descendants("commonLicenseAttribute");
            if (commonLicenseAttributes == null) return null;
            // Takes the first entry in document order whose name matches either criteria name,
            // with no preference between CLIENT and PRIMARY.
            var criteriaAttributes = commonLicenseAttributes.Where(cla => (string)cla.Element("name") == "CLIENT_1_CRITERIA" || (string)cla.Element("name") == "PRIMARY_1_CRITERIA");
            if (criteriaAttributes == null) return null;
            var criteria = criteriaAttributes.FirstOrDefault();
            return criteria?.Element("value")?.Value;
        }

        public static string GetAttributeForFeature(XDocument xmlDoc, string feature, string attribute)
        {
            // Blank inputs return "", while a feature or attribute that is not found returns null.
            if (string.IsNullOrWhiteSpace(feature) || string.IsNullOrWhiteSpace(attribute))
                return "";
            // Only a nameVersion whose version equals SharedUtils.featureVersion ("A") qualifies.
            var nameVersions = xmlDoc.Descendants("nameVersion")?.Where(nv => (string)nv.Element("name") == feature && (string)nv.Element("version") == SharedUtils.featureVersion);
            // The lookup climbs to the enclosing itemProductFeature and takes the first matching
            // attribute found anywhere under it.
            var items = nameVersions.Ancestors("itemProductFeature")?.Descendants("attribute")?.Where(a => (string)a.Element("name") == attribute);
            var attVal = items?.FirstOrDefault()?.Element("value");
            return attVal?.Value;
        }

        /// <summary>
        /// Each non-blank key becomes one CRLF-terminated line, with "##PKID=&lt;pkid&gt;" appended
        /// when pkid is given. For example, keys K1 and K2 with pkid "P" give
        /// "K1##PKID=P\r\nK2##PKID=P\r\n". No keys give "".
        /// </summary>
        public static string GetAllLicenseKeys(XDocument xmlDoc, string pkid = "")
        {
            var nodes = xmlDoc.Descendants("licenseKey");
            string license = "";
            foreach (XElement node in nodes)
            {
                var key = node.Element("key")?.Value;
                if (!string.IsNullOrWhiteSpace(key))
                {
                    license += key;
                    if (!string.IsNullOrWhiteSpace(pkid))
                        license += "##PKID=" + pkid;
                    license += "\r\n";
                }
            }
            return license;
        }
    }
}

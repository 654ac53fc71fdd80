/*
 * Turns an XML text-data string into name/value pairs. Child elements named System.Int32 are
 * treated as related activity ids and replaced by their mapped id. The method is an iterator, so
 * parsing and any XmlException happen only when the result is first enumerated.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public static class SourceEntityTextDataHelper
    {
        public static IEnumerable<KeyValuePair<string, object>> GetMappedValuesFromTextData(string textData, Dictionary<int, int> relatedActivityIdMap)
        {
            // A single leading '/' is dropped, so an input of "/" becomes empty and yields
            // nothing.
            if (!string.IsNullOrEmpty(textData) && textData[0] == '/')
            {
                textData = textData.Substring(1);
            }

            XElement deserializedItems = !string.IsNullOrEmpty(textData) ? XElement.Parse(textData) : null;
            if (deserializedItems == null)
            {
                yield break;
            }

            foreach (XElement item in deserializedItems.Elements())
            {
                // Elements with no content and the Errors element produce no pair.
                if (item.IsEmpty || item.Name.LocalName == "Errors")
                {
                    continue;
                }

                object value;
                // For example, with a map {5: 12}, <System.Int32>5</System.Int32> yields 12 as a
                // boxed int. A value that does not parse or is missing from the map is skipped.
                if (item.Name.LocalName == "System.Int32")
                {
                    int relatedActivityId;
                    if (!int.TryParse(item.Value, out relatedActivityId) ||
                        !relatedActivityIdMap.ContainsKey(relatedActivityId))
                        continue;

                    value = relatedActivityIdMap[relatedActivityId];
                }
                else
                {
                    value = item.Value;
                }

                // DecodeName reverses XmlConvert escapes such as _x0020_ in the element name.
                // Repeated element names produce repeated keys.
                yield return new KeyValuePair<string, object>(XmlConvert.DecodeName(item.Name.LocalName), value);
            }
        }
    }
}

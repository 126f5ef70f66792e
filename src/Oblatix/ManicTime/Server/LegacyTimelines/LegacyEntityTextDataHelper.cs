/*
 * Converts between legacy XML text data and key/value pairs. GetValuesFromTextData parses an XML
 * string and lazily yields one pair per child element of the root, with camelCase keys. The
 * activity and group builders both feed one routine that turns pairs back into PascalCase
 * elements. That routine wraps them in a root whose name joins the schema's prefix, the entity
 * type name and "TextData", and writes the result as unindented XML.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.LegacyTimelines
{
    public static class LegacyEntityTextDataHelper
    {
        /// <summary>
        /// Only schemas listed here can produce text data, and each value is the prefix of the root
        /// element name.
        /// </summary>
        private static readonly Dictionary<string, string>
            TextDataRootPrefixBySchemaName = new Dictionary<string, string>
            {
                { ChangeLogSchemas.Application.Type.Name, "Application" },
                { ChangeLogSchemas.Document.Type.Name, "Document" },
                { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
                { ChangeLogSchemas.Tag.Type.Name, "Tag" }
            };

        public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
        {
            // A leading U+FEFF byte order mark is removed so the string starts with the XML
            // itself.
            if (!string.IsNullOrEmpty(textData) && textData[0] == '\ufeff')
            {
                textData = textData.Substring(1);
            }

            // Null or empty input yields no pairs, and malformed XML throws from XDocument.Parse
            // only once enumeration begins, because this is an iterator.
            var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;

            if (root == null)
            {
                yield break;
            }

            foreach (var element in root.Elements())
            {
                // Elements with no content and IsOvernightActivity are skipped, so they never
                // appear among the returned pairs.
                if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
                {
                    continue;
                }

                object value;

                // RelatedActivityId becomes an int when it parses, so "12" gives 12, while "x"
                // stays the string "x"; every other element keeps its text.
                if (element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var relatedId))
                {
                    value = relatedId;
                }
                else
                {
                    value = element.Value;
                }

                // Keys come from the element's local name passed through ToCamelCase, while
                // GetTextData writes element names through ToPascalCase.
                yield return new KeyValuePair<string, object>(element.Name.LocalName.ToCamelCase(), value);
            }
        }

        public static string GetTextDataFromActivity(string schemaName, string entityTypeName, int? relatedActivityId,
            string activityNotes, ExpandoObject other)
        {
            return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
        }

        public static string GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject other)
        {
            return GetTextData(schemaName, entityTypeName, null, null, other);
        }

        private static string GetTextData(string schemaName, string entityTypeName, int? relatedActivityId,
            string activityNotes, ExpandoObject other)
        {
            // With no extra values, no related id and no notes, there is nothing to write, so the
            // result is null rather than an empty root.
            if ((other == null || !other.Any()) && relatedActivityId == null && activityNotes == null)
            {
                return null;
            }

            // Unknown schemas also give null here, so the exception in GetTextDataRootName is not
            // reached through this path.
            if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
            {
                return null;
            }

            var values = (other ?? Enumerable.Empty<KeyValuePair<string, object>>());

            // The related id and the notes are appended after the other values, so they become the
            // last elements, in that order.
            if (relatedActivityId != null)
            {
                values = values.Append(new KeyValuePair<string, object>("RelatedActivityId", relatedActivityId.Value));
            }

            if (activityNotes != null)
            {
                values = values.Append(new KeyValuePair<string, object>("Notes", activityNotes));
            }

            // Each key becomes a PascalCase element name, and a key that is not a valid XML name
            // makes XElement throw.
            var elements = values.Select(pair =>
                new XElement(pair.Key.ToPascalCase(), pair.Value)).ToArray();

            if (!elements.Any())
            {
                return null;
            }

            // Schema Application with entity type Group gives a root named
            // ApplicationGroupTextData.
            return new XElement(GetTextDataRootName(schemaName, entityTypeName), elements)
                .ToString(SaveOptions.DisableFormatting);
        }

        private static XName GetTextDataRootName(string schemaName, string entityTypeName)
        {
            // GetValueOrDefault gives null for a schema missing from the map, and that case is
            // turned into an exception.
            var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
            if (prefix == null) 
            {
                throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
            }
            return prefix + entityTypeName + "TextData";
        }
    }
}

// Stand-in for the CRM connector (CrmServiceClient) and the CRM server behind it, since neither
// can be had here. Url in the connection string names a folder holding one XML file per entity
// (calendar.xml, calendarrule.xml); Execute runs an ExecuteFetchRequest over those records.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient
    {
        private readonly string url;

        /// <summary>
        /// Keeps the Url of a "key=value;key=value" connection string; nothing is checked here, so a
        /// bad address only shows when Execute is called.
        /// </summary>
        public CrmServiceClient(string crmConnectionString)
        {
            foreach (string pair in crmConnectionString.Split(';'))
            {
                string[] keyValue = pair.Split(new[] { '=' }, 2);
                if (keyValue.Length == 2 && keyValue[0].Trim().Equals("Url", StringComparison.OrdinalIgnoreCase))
                    url = keyValue[1].Trim();
            }
        }

        /// <summary>
        /// Answers an ExecuteFetchRequest with the records of the fetched entity that pass every
        /// filter, each holding the fetch's attributes that the record has.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            XElement entity = XElement.Parse(((ExecuteFetchRequest)request).FetchXml).Element("entity");
            string[] attributes = entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray();
            XElement records = XElement.Load(Path.Combine(url, (string)entity.Attribute("name") + ".xml"));

            XElement resultset = new XElement("resultset", new XAttribute("morerecords", "0"));
            foreach (XElement record in records.Elements())
            {
                if (entity.Elements("filter").All(filter => Passes(filter, record)))
                    resultset.Add(new XElement("result", attributes.Select(a => record.Element(a)).Where(e => e != null)));
            }

            ExecuteFetchResponse response = new ExecuteFetchResponse();
            response.Results["FetchXmlResult"] = resultset.ToString();
            return response;
        }

        private static bool Passes(XElement filter, XElement record)
        {
            var conditions = filter.Elements("condition").Select(condition => Holds(condition, record));
            return (string)filter.Attribute("type") == "or" ? conditions.Any(held => held) : conditions.All(held => held);
        }

        private static bool Holds(XElement condition, XElement record)
        {
            XElement value = record.Element((string)condition.Attribute("attribute"));
            switch ((string)condition.Attribute("operator"))
            {
                case "eq":
                    return value != null && value.Value == (string)condition.Attribute("value");
                case "today":
                    return value != null && DateTime.Parse(value.Value, CultureInfo.InvariantCulture).Date == DateTime.Today;
                default:
                    throw new NotSupportedException("Operator not supported: " + (string)condition.Attribute("operator"));
            }
        }
    }
}

/*
 * Exports the calendar and calendar rule records created today from a Dataverse organization into
 * XML files beside the running executable. Main reads the "sourceInstance" connection string,
 * builds one CrmServiceClient, and passes it to the two export methods in turn. Each method sends
 * a FetchXML query through ExecuteFetchRequest, loads the returned XML text into an XmlDocument,
 * saves it under a fixed file name in the assembly's folder, and prints how many result rows it
 * holds. The exports share only the client, and each run replaces the file written by the previous
 * run.
 */
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Configuration;

namespace IxdeLor
{
    class Program
    {
        /// <summary>
        /// Runs the calendar export first and the calendar rule export second; neither export is
        /// caught here, so a failure in the first ends the process before the second runs.
        /// </summary>
        static void Main(string[] args)
        {
            // The application config must define a connection string named sourceInstance, or the
            // indexer returns null and this line throws before any export.
            string strSourceConn = ConfigurationManager.ConnectionStrings["sourceInstance"].ConnectionString;

            // One client is built here and reused by both exports so the connection is set up only
            // once.
            CrmServiceClient sourceSvc = new CrmServiceClient(strSourceConn);

            //Export of calendar records - that have been created on current date.
            ExportCalendarRecords(sourceSvc);

            //Export of calendar rules records - that have been created on current date
            ExportCalendarRuleRecords(sourceSvc);
        }


        #region ExportRecodsMethods

        /// <summary>
        /// Fetches today's calendars of type 1 or 2, writes the raw result set to Calendar.xml and
        /// reports the row count.
        /// </summary>
        public static void ExportCalendarRecords(CrmServiceClient sourceSvc)
        {
            try
            {
                // The two filter blocks are combined with AND, since the entity's default filter
                // type is and; a record must be created today and also have type 1 or type 2.
                string strFetchXml = @"<fetch>
                            <entity name='calendar' >
                            <attribute name='businessunitid' />
                            <attribute name='holidayschedulecalendaridname' />
                            <attribute name='holidayschedulecalendarid' />
                            <attribute name='type' />
                            <attribute name='createdby' />
                            <attribute name='modifiedonbehalfbyname' />
                            <attribute name='organizationid' />
                            <attribute name='versionnumber' />
                            <attribute name='modifiedbyyominame' />
                            <attribute name='modifiedonbehalfby' />
                            <attribute name='description' />
                            <attribute name='createdonbehalfbyyominame' />
                            <attribute name='isshared' />
                            <attribute name='createdon' />
                            <attribute name='createdbyyominame' />
                            <attribute name='organizationidname' />
                            <attribute name='modifiedonbehalfbyyominame' />
                            <attribute name='calendarid' />
                            <attribute name='businessunitidname' />
                            <attribute name='primaryuserid' />
                            <attribute name='createdbyname' />
                            <attribute name='modifiedbyname' />
                            <attribute name='createdonbehalfbyname' />
                            <attribute name='modifiedby' />
                            <attribute name='modifiedon' />
                            <attribute name='typename' />
                            <attribute name='name' />
                            <attribute name='createdonbehalfby' />
                            <filter>
                            <condition attribute='createdon' operator='today' />
                            </filter>
                            <filter type='or' >
                              <condition attribute='type' operator='eq' value='1' />
                              <condition attribute='type' operator='eq' value='2' />
                            </filter>
                          </entity>
                        </fetch>";

                // ExecuteFetchRequest returns the rows as one XML string rather than as entity
                // objects, which lets the result be saved to disk unchanged.
                ExecuteFetchRequest fr = new ExecuteFetchRequest() { FetchXml = strFetchXml };
                OrganizationResponse response = sourceSvc.Execute(fr);

                // The response value comes back as an object; ToString yields the XML text that
                // the next steps parse.
                string FetchXmlResult = response["FetchXmlResult"].ToString();

                XmlDocument xDoc = new XmlDocument();
                // Parsing through a StringReader checks that the text is well-formed XML; if it is
                // not, the load throws and the catch below handles it.
                xDoc.Load(new StringReader(FetchXmlResult));

                //This will locate the directiories from where the Application is running
                string execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                //Save the xml in the Application folder
                xDoc.Save(execPath + "\\Calendar.xml");
                // Each result element under resultset is one record; when nothing was created
                // today the count is 0 and the file has already been saved.
                Console.WriteLine("Count of exported calendar - " + xDoc.SelectNodes("/resultset/result").Count.ToString());
            }
            catch (Exception ex)
            {
                // Query, parse and save failures are all rethrown as a plain Exception that keeps
                // only the original message text.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Runs the same query, save and count steps as the calendar export, but on calendarrule
        /// records, writing CalendarRule.xml.
        /// </summary>
        public static void ExportCalendarRuleRecords(CrmServiceClient sourceSvc)
        {
            try
            {
                // The only condition is the creation date; there is no type filter here, so every
                // rule created today is returned, including rules whose calendars are not
                // exported.
                string strFetchXml = @"<fetch>
                            <entity name='calendarrule' >
                            <attribute name='offset' />
                            <attribute name='versionnumber' />
                            <attribute name='effectiveintervalend' />
                            <attribute name='isselected' />
                            <attribute name='groupdesignator' />
                            <attribute name='rank' />
                            <attribute name='pattern' />
                            <attribute name='modifiedbyyominame' />
                            <attribute name='subcode' />
                            <attribute name='modifiedbyname' />
                            <attribute name='innercalendarid' />
                            <attribute name='isvaried' />
                            <attribute name='modifiedonbehalfby' />
                            <attribute name='businessunitid' />
                            <attribute name='timecode' />
                            <attribute name='createdonbehalfbyyominame' />
                            <attribute name='name' />
                            <attribute name='description' />
                            <attribute name='modifiedby' />
                            <attribute name='calendarid' />
                            <attribute name='effectiveintervalstart' />
                            <attribute name='modifiedonbehalfbyname' />
                            <attribute name='ismodifiedname' />
                            <attribute name='issimple' />
                            <attribute name='createdon' />
                            <attribute name='createdby' />
                            <attribute name='modifiedonbehalfbyyominame' />
                            <attribute name='duration' />
                            <attribute name='isselectedname' />
                            <attribute name='extentcode' />
                            <attribute name='effort' />
                            <attribute name='ismodified' />
                            <attribute name='createdonbehalfbyname' />
                            <attribute name='serviceid' />
                            <attribute name='timezonecode' />
                            <attribute name='createdbyname' />
                            <attribute name='calendarruleid' />
                            <attribute name='serviceidname' />
                            <attribute name='starttime' />
                            <attribute name='modifiedon' />
                            <attribute name='createdonbehalfby' />
                            <attribute name='issimplename' />
                            <attribute name='endtime' />
                            <attribute name='isvariedname' />
                            <attribute name='createdbyyominame' />
                            <attribute name='organizationid' />
                            <filter>
                              <condition attribute='createdon' operator='today' />
                            </filter>
                          </entity>
                        </fetch>";

                // The request is built and sent exactly as in the calendar export; only the query
                // and the output file name differ.
                ExecuteFetchRequest fr = new ExecuteFetchRequest() { FetchXml = strFetchXml };
                OrganizationResponse response = sourceSvc.Execute(fr);

                // As above, the raw XML string from the response is what gets saved.
                string FetchXmlResult = response["FetchXmlResult"].ToString();

                XmlDocument xDoc = new XmlDocument();
                // Loading the text into an XmlDocument allows it to be saved as a file and queried
                // for the row count.
                xDoc.Load(new StringReader(FetchXmlResult));

                //This will locate the directiories from where the Application is running
                string execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                //Save the xml in the Application folder
                xDoc.Save(execPath + "\\CalendarRule.xml");
                // Counts the result elements after saving, so the number shown matches the rows
                // written to CalendarRule.xml.
                Console.WriteLine("Count of exported calendar rules - " + xDoc.SelectNodes("/resultset/result").Count.ToString());
            }
            catch (Exception ex)
            {
                // Since this is the last step in Main, an exception here ends the process after
                // Calendar.xml has already been written.
                throw new Exception(ex.Message);
            }
        }
        #endregion
    }
}

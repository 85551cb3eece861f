/*
 * Reads an XML configuration file into shared static properties. Load records the path, loads the
 * document and calls Parse, which looks under the Config root for three optional sections. Each
 * entry in a section is built by its own parse method, which fills defaults for missing
 * attributes, and each list is then sorted. A section absent from the file leaves that property's
 * previous value unchanged, and any failure is logged and rethrown to the caller of Load.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using log4net;

namespace Zennelia.Bll
{
    public static class OldConfig
    {
        private static readonly ILog Log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set before the document is read, so it holds the requested path even when loading or
        /// parsing fails.
        /// </summary>
        public static string FileName;

        private static XDocument Doc { get; set; }
        public static ObjectConfigData ConfigDataList { get; set; }
        public static ApnDataDataList ApnDataList { get; set; }
        public static LoadCastomerDataList LoadCastomerDataList { get; set; }

       /// <summary>
       /// Считать файл конфигурации
       /// </summary>
       /// <param name="config"> Путь к файлу конфигурации </param>
        public static void Load(string config)
        {
            try
            {
                FileName = config;

                Doc = XDocument.Load(config);
                Parse();
            }
            catch (Exception e)
            {
                Log.ErrorFormat(e.Message);
                // Rethrown after logging so the caller still sees the failure and its original
                // stack trace.
                throw;
            }
        }

        private static void Parse()
        {
            if (Doc == null) 
                throw new Exception("Конфигурация не загружена, проверте файл конфигурации!");

            var configXml = Doc.Element("Config");
            if (configXml == null) 
                throw new Exception("Неправильный формат файла конфигурации, отсутствует сегмент Config!");

            var configDataListXml = configXml.Element("ConfigDataList");
            // BssNumber is a string, so the sort is textual: "10" comes before "9".
            if (configDataListXml != null) 
                ConfigDataList = new ObjectConfigData(configDataListXml.Elements("ConfigData")
                    .Select(ParseConfigData).OrderBy(o => o.BssNumber).ToList());


            var apnDataListXml = configXml.Element("ApnDataList");
            // Entries come out in textual order of Name, and entries without a Name share
            // "ERROR_Config".
            if (apnDataListXml != null) 
                ApnDataList = new ApnDataDataList(apnDataListXml.Elements("ApnData").Select(ParseApnData).OrderBy(o => o.Name).ToList());

            
            var loadCastomerDataListXml = configXml.Element("LoadCastomerDataList");
            // Entries without an Id get 0, so they sort ahead of any entry with a positive Id.
            if (loadCastomerDataListXml != null)
                LoadCastomerDataList = new LoadCastomerDataList(loadCastomerDataListXml.Elements("LoadCastomerData")
                    .Select(ParseLoadCastomerData).OrderBy(o => o.Id).ToList());

        }

        private static ConfigData ParseConfigData(XElement profileElement)
        {

            // A non-numeric Id makes int.Parse throw a FormatException, which ends Parse and
            // reaches the handler in Load.
            return new ConfigData
            {
                BssNumber = profileElement.Attribute("BssNumber") != null ? profileElement.Attribute("BssNumber").Value : "9999",
                Id = profileElement.Attribute("Id") != null ? int.Parse(profileElement.Attribute("Id").Value) : 0,
                Name = profileElement.Attribute("Name") != null ? profileElement.Attribute("Name").Value : "ERROR_Config",
            };
        }

        private static ApnData ParseApnData(XElement profileElement)
        {

            // A missing Apn becomes "internet", and missing credentials become empty strings.
            return new ApnData
            {
                Name = profileElement.Attribute("Name") != null ? profileElement.Attribute("Name").Value : "ERROR_Config",
                Apn = profileElement.Attribute("Apn") != null ? profileElement.Attribute("Apn").Value : "internet",
                Password = profileElement.Attribute("Password") != null ? profileElement.Attribute("Password").Value : "",
                Username = profileElement.Attribute("Username") != null ? profileElement.Attribute("Username").Value : "",
            };
        }

        private static LoadCastomerData ParseLoadCastomerData(XElement profileElement)
        {

            return new LoadCastomerData
            {
                Id = profileElement.Attribute("Id") != null ? int.Parse(profileElement.Attribute("Id").Value) : 0,
                Name = profileElement.Attribute("Name") != null ? profileElement.Attribute("Name").Value : "ERROR_Config",
            };
        }
    }
}

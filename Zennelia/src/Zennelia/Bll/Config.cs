/*
 * Loads the object list into a shared static ObjectConfigData and writes it back out. Load prefers
 * a zip beside the given XML path, unzipping it with a fixed password, and falls back to the XML
 * file itself. Either way it puts a placeholder row at index 0. Save removes that row again before
 * writing. Until Load succeeds, ObjectConfig is an empty default instance. Every caller reads and
 * replaces that same instance through ObjectConfig.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using log4net;
using TmControl.Bll.Zip;
using TmControl.Bll;

namespace Zennelia.Bll
{
    public static class Config    
    {
        private static readonly ILog Log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Remembers the path passed to the last Load. Save does not use it and takes its own path
        /// instead.
        /// </summary>
        private static string _fileName;
        private static ObjectConfigData _objectConfig = new ObjectConfigData();

        public static ObjectConfigData ObjectConfig
        {
            get => _objectConfig;
            set => _objectConfig = value;
        }

        public static void Load(string config)
        {
            try
            {
                _fileName = config;
                try
                {
                    // The zip path is the config path with ".xml" swapped for ".zip". For example,
                    // "objects.xml" gives "objects.zip".
                    var zipFileName = _fileName.Replace(".xml", ".zip");
                    var serializer = new XmlSerializer(typeof(ObjectConfigData));
                    if (!File.Exists(zipFileName))
                    {
                        using (Stream reader = File.OpenRead(_fileName))
                        {
                            _objectConfig = (ObjectConfigData) serializer.Deserialize(reader);
                            // Adds a placeholder row with Id 0 at the top, so a file with three
                            // objects loads as four. Save filters out exactly this Id and
                            // BssNumber pair.
                            _objectConfig.Objects.Insert(0,new ConfigData {Id=0,Name = "",BssNumber = "Не выбрано"});
                        }
                    }
                    else
                    {
                        byte[] xml = Zip.DoSingleUnZip(File.ReadAllBytes(zipFileName),"ZIP_PASSWORD_PLACEHOLDER");
                        using (Stream reader = new MemoryStream())
                        {
                            reader.Write(xml, 0, xml.Length);
                            // Writing leaves the stream position at the end, so it is rewound
                            // here; otherwise Deserialize would find no XML to read.
                            reader.Seek(0, SeekOrigin.Begin);
                            _objectConfig = (ObjectConfigData)serializer.Deserialize(reader);
                            _objectConfig.Objects.Insert(0, new ConfigData { Id = 0, Name = "", BssNumber = "Не выбрано" });

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Read or parse failures are logged at debug level and swallowed. If
                    // deserialization throws, the previous ObjectConfig is kept.
                    Log.DebugFormat(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat(ex.Message);
            }
        }

        /// <summary>
        /// The blank row that Load inserts is left out, so a reload adds it once. The file is
        /// always overwritten as plain XML, never as a zip, and the zip beside it is removed so
        /// that Load reads what was saved.
        /// </summary>
        public static void Save(string filename)
        {
            var serializer = new XmlSerializer(typeof(ObjectConfigData));
            // FileMode.Create truncates an existing file, and FileShare.None blocks other access
            // while writing.
            using (Stream writer = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.Serialize(writer, new ObjectConfigData(ObjectConfig.Objects.Where(o => !(o.Id == 0 && o.BssNumber == "Не выбрано"))));
            }

            var zip = filename.Replace(".xml", ".zip");
            // When the name holds no ".xml", Replace returns the same path, and this check stops
            // the file just written from being deleted.
            if (zip != filename)
                File.Delete(zip);
        }
    }
}

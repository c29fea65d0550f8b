#if NETFRAMEWORK
using System;
using System.IO;
using System.IO.Ports;
using System.Xml;
using CodeUP.Commom;
using Xunit;

namespace CodeUP.Tests
{
    public class ConfigTests
    {
        static XmlDocument Load(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        static string Value(XmlDocument doc, string key)
        {
            return doc.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']/@value").Value;
        }

        [Fact]
        public void SaveConfig_WritesTheModelIntoAppSettings_ReplacingItsEntries()
        {
            string path = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string before = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                File.Delete(path);
                xmlwr.SaveConfig(new Model_Clase { raudrate = 19200, parity = Parity.Even });
                XmlDocument doc = Load(path);
                Assert.Equal("19200", Value(doc, "raudrate"));
                Assert.Equal("Even", Value(doc, "parity"));
                // Something else that the program keeps in its configuration file.
                doc.DocumentElement.AppendChild(doc.CreateElement("startup"));
                doc.Save(path);

                xmlwr.SaveConfig(new Model_Clase { raudrate = 4800, stopbits = StopBits.Two, databits = 7, linesingle = 1 });
                doc = Load(path);
                Assert.NotNull(doc.SelectSingleNode("/configuration/startup"));
                Assert.Equal(5, doc.SelectNodes("/configuration/appSettings/add").Count);
                Assert.Equal("4800", Value(doc, "raudrate"));
                Assert.Equal("None", Value(doc, "parity"));
                Assert.Equal("Two", Value(doc, "stopbits"));
                Assert.Equal("7", Value(doc, "databits"));
                Assert.Equal("1", Value(doc, "linesingle"));
            }
            finally
            {
                File.Delete(path);
                if (before != null)
                {
                    File.WriteAllText(path, before);
                }
            }
        }
    }
}
#endif

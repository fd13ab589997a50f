// Stands in for Flex.UiWpfFramework's ClientPersistence: readies a program's settings file before the settings load.
using System.IO;
using System.Xml;

namespace Flex.UiWpfFramework.Utils
{
    public static class ClientPersistence
    {
        /// <summary>
        /// Makes the settings file's folder so that saving can write it, and puts back the ".backup" copy
        /// in place of a settings file that no longer reads as XML.
        /// </summary>
        public static void CheckSettings(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path) || !File.Exists(path + ".backup")) return;
            try
            {
                new XmlDocument().Load(path);
            }
            catch (XmlException)
            {
                File.Copy(path + ".backup", path, true);
            }
        }
    }
}

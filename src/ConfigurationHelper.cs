/*
 * Deserializes T from an XML file named after the type in the program's folder and caches it for
 * every later read of Current.
 */
using System.IO;
using System.Xml.Serialization;
using RendaDex.Media.Constant;

namespace RendaDex.Media.Serialization
{
    /// <summary>
    /// Reads T once from &lt;program folder&gt;/&lt;name of T&gt;.xml.
    /// </summary>
    public static class ConfigurationHelper<T> where T : class
    {
        static T _current;

        public static T Current
        {
            get
            {
                if (_current == null)
                {
                    var _file = Path.Combine(FileHelper.AssemblyFolder, typeof(T).Name + ".xml");
                    using (var _stream = File.OpenRead(_file))
                    {
                        // If opening or deserializing throws, _current stays null, so the next
                        // read of Current tries the file again.
                        _current = (T)new XmlSerializer(typeof(T)).Deserialize(_stream);
                    }
                }
                return _current;
            }
        }
    }
}

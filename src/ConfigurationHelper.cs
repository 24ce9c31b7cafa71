using System.IO;
using System.Xml.Serialization;
using RendaDex.Media.Constant;

namespace RendaDex.Media.Serialization
{
    /// <summary>
    /// Reads T once from &lt;program folder&gt;/&lt;name of T&gt;.xml.
    /// </summary>
    public static class ConfigurationHelper<T>
    {
        static readonly object _lock = new object();
        static T _current;
        static bool _loaded;

        public static T Current
        {
            get
            {
                lock (_lock)
                {
                    if (!_loaded)
                    {
                        var _file = Path.Combine(FileHelper.AssemblyFolder, typeof(T).Name + ".xml");
                        using (var _stream = File.OpenRead(_file))
                        {
                            _current = (T)new XmlSerializer(typeof(T)).Deserialize(_stream);
                        }
                        _loaded = true;
                    }
                    return _current;
                }
            }
        }
    }
}

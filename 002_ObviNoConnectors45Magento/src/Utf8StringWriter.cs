using System.Text;
using System.IO;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Converts UTF-16 (default) to UTF-8
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// Reports UTF-8 so that XML written through this writer declares encoding utf-8 rather
        /// than utf-16. The text is still held as a .NET string.
        /// </summary>
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}

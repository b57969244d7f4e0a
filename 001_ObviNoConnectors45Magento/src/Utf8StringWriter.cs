/*
 * A StringWriter that reports UTF-8 as its encoding, so an XmlWriter over it declares utf-8.
 */
using System.Text;
using System.IO;

namespace ObviNo.Connectors45.Magento
{
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get
            {
                return Encoding.UTF8;
            }
        }
    }
}

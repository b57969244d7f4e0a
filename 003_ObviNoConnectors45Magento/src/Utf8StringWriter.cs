/*
 * Reports UTF-8 as its encoding, so XML written through it declares UTF-8 instead of UTF-16.
 */
using System.IO;
using System.Text;

namespace ObviNo.Connectors45.Magento
{
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding { get { return Encoding.UTF8; } }
    }
}

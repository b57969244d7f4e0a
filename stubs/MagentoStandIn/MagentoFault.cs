// Stand-in for the Magento shop: an API fault, answered as an XML-RPC fault with Magento v1's code and message.
using System;

namespace MagentoStandIn
{
    public class MagentoFault : Exception
    {
        public MagentoFault(int code, string message)
            : base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }
}

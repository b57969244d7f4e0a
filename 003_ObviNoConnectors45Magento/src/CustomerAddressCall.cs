/*
 * Holds a string id, an untyped call object and two integer positions, a record index and an
 * address index, all set by the constructor and publicly settable afterwards.
 */
namespace ObviNo.Connectors45.Magento
{
    public class CustomerAddressCall
    {
        public string id { get; set; }
        public object call { get; set; }
        public int recordIndex { get; set; }
        public int addressIndex { get; set; }

        public CustomerAddressCall(string id, object call, int recordIndex, int addressIndex)
        {
            this.id = id;
            this.call = call;
            this.recordIndex = recordIndex;
            this.addressIndex = addressIndex;
        }
    }
}

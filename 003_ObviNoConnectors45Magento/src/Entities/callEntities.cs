namespace ObviNo.Connectors45.Magento.Entities
{
    /// <summary>
    /// Pairs a pending address request with the positions of its customer record and address, so
    /// each result can be written back to the row it came from.
    /// </summary>
    public class CustomerAddressCall
    {
        public string id { get; set; }
        /// <summary>
        /// Held as object, so any request type fits.
        /// </summary>
        public object call { get; set; }
        public int recordIndex { get; set; }//reference the index of the parent array
        public int addressIndex { get; set; }//reference the index of the child array

        public CustomerAddressCall(string id, object call, int recordIndex, int addressIndex)
        {
            this.id = id;
            this.call = call;
            this.recordIndex = recordIndex;
            this.addressIndex = addressIndex;
        }
    }

    /// <summary>
    /// Same pairing for a customer request, keyed by customer_id and one record index.
    /// </summary>
    public class CustomerCall
    {
        public string customer_id { get; set; }
        public object call { get; set; }
        public int index { get; set; }//reference the index of the parent array

        public CustomerCall(string customer_id, object call, int index)
        {
            this.customer_id = customer_id;
            this.call = call;
            this.index = index;
        }
    }
}

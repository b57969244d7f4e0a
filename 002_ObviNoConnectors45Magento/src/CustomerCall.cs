/*
 * Pairs a customer id string with an untyped call object and an integer index, all set by the
 * constructor and writable afterwards.
 */
namespace ObviNo.Connectors45.Magento
{
    public class CustomerCall
    {
        public CustomerCall(string customer_id, object call, int index)
        {
            this.customer_id = customer_id;
            this.call = call;
            this.index = index; 
        }

        public string customer_id { get; set; }
        public object call { get; set; }
        public int index { get; set; }        
    }
}

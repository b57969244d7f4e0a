/*
 * Holds four Magento record fields as strings: created and updated times, increment ID and store
 * ID.
 */
using System.CodeDom.Compiler;

namespace ObviNo.Connectors45.Magento
{
    public class MagentoEntity
    {
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string increment_id { get; set; }
        public string store_id { get; set; }
    }
}

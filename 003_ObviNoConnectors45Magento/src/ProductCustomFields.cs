using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// The custom product field map shared by every CatalogProduct (GetCustomFields / SetCustomFields).
    /// </summary>
    public static class ProductCustomFields
    {
        public static Dictionary<string, string> CustomFields { get; set; }
    }
}

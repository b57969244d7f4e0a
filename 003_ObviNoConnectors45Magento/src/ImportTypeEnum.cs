/*
 * Import kinds with explicit integer codes, which are written as header id attributes.
 */
namespace ObviNo.Connectors45.Magento
{
    public enum ImportTypeEnum
    {
        Customer = 2,
        SalesOrder = 3,
        Item = 4,
        Shipment = 5,
        CreditMemo = 6,
        Invoice = 7,
        ItemBatch = 8,
        CustomerBatch = 9
    }
}

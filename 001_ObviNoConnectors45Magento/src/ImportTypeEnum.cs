/*
 * Numeric codes for the kinds of Magento import, covering single and batch items and customers
 * plus orders, shipments, credit memos and invoices, each with an explicit value.
 */
using CookComputing.XmlRpc;
using Realisable.Utils.DTO;
using Realisable.Resources;
using Realisable.Connectors.Core;
using Realisable.Data.Transform;
using Realisable.Log;
using Realisable.Critical;
using System.Web.Services.Protocols;
using Realisable.Data;
using Realisable.Framework.ResourceProcessors;
using Realisable.Utils.Data;
using Realisable.Resources.Entities;

namespace ObviNo.Connectors45.Magento
{
    public enum ImportTypeEnum
    {
        /// <summary>
        /// Numbering starts at 2 and no member has the value 0, so default(ImportTypeEnum) is a
        /// value with no name.
        /// </summary>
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

using System.Collections;
using System.Linq;
using System.Text;
using Xunit;

namespace ObviNo.Connectors45.Magento.Tests
{
    /// <summary>
    /// The sales-document imports (SalesOrder, Shipment, Invoice, CreditMemo) against an order each test adds.
    /// </summary>
    public class SalesImportTests : StandInTest
    {
        /// <summary>
        /// Every input and every check uses this one order number; Made and Document match
        /// documents on order_increment_id against it.
        /// </summary>
        private const string Order = "300000001";

        [Fact]
        public void SalesOrderImportAddsCommentAndStatus()
        {
            Hashtable order = AddOrder();
            // Notify " True " is written with spaces and mixed case and must still set
            // is_customer_notified to "1".
            string output = Push("SalesOrder", Recs("SalesOrder", Rec("increment_id", Order, "NewMagentoStatus", "complete", "Comment", "Packed.", "Notify", " True ")), "Update", "Discard");
            Assert.Equal("complete", order["status"]);
            Assert.Equal("Packed.", LastHistory(order)["comment"]);
            Assert.Equal("1", LastHistory(order)["is_customer_notified"]);
            Assert.Contains("Update SalesOrder", output);
        }

        [Fact]
        public void SalesOrderWithoutStatusOrCommentGetsDownloadedAndABuiltComment()
        {
            Hashtable order = AddOrder();
            // No status or comment is given, so the status becomes Downloaded and the comment is
            // built from the reference; Notify "yes" is not taken as true, so the history entry
            // records "0".
            Push("SalesOrder", Recs("SalesOrder", Rec("increment_id", Order, "OrderNumberReference", "SO-77", "Notify", "yes")), "Update", "Discard");
            Assert.Equal("Downloaded", order["status"]);
            Assert.Equal("Order has been updated with foreign reference SO-77.<br />Order now has a status of: Downloaded.", LastHistory(order)["comment"]);
            Assert.Equal("0", LastHistory(order)["is_customer_notified"]);
        }

        [Fact]
        public void ShipmentImportCreatesShipmentWithTrackAndComment()
        {
            AddOrder();
            // ShipmentNumber is unset, so a new shipment is made; Carrier maps to carrier_code and
            // TrackingNumber to number, and item_id 7 becomes order_item_id.
            string output = Push("Shipment", Recs("Shipment", Rec("ShipmentNumber", null, "MagentoOrderID", Order, "Carrier", "dhl", "Title", "DHL", "TrackingNumber", "JD014", "Comment", "Two gates.",
                Recs("ShipmentDetail", Rec("item_id", "7", "quantity", "2")))), "InsertUpdate", "Discard");
            Hashtable shipment = Document("sales_order_shipment");
            Hashtable item = Assert.Single(Lines(shipment, "items"));
            Assert.Equal("7", item["order_item_id"]);
            Assert.Equal("2", item["qty"]);
            Hashtable track = Assert.Single(Lines(shipment, "tracks"));
            Assert.Equal("dhl", track["carrier_code"]);
            Assert.Equal("JD014", track["number"]);
            Assert.Equal("Two gates.", Assert.Single(Lines(shipment, "comments"))["comment"]);
            Assert.Contains("Insert Shipment", output);
        }

        // Insert alone leaves an existing shipment as it is.
        [Theory]
        [InlineData("InsertUpdate", new[] { "JD015" }, new[] { "Late." })]
        [InlineData("Insert", new string[0], new string[0])]
        public void ExistingShipmentGetsTrackAndCommentInsteadOfASecondShipment(string operation, string[] tracks, string[] comments)
        {
            AddOrder();
            // A shipment with the given number already exists, with empty lists the import can
            // append to.
            Add("sales_order_shipment", "increment_id", "300000009", "order_increment_id", Order, "items", new ArrayList(), "tracks", new ArrayList(), "comments", new ArrayList());
            string output = Push("Shipment", Recs("Shipment", Rec("ShipmentNumber", "300000009", "MagentoOrderID", Order, "Carrier", "dhl", "TrackingNumber", "JD015", "Comment", "Late.",
                Recs("ShipmentDetail", Rec("item_id", "7", "quantity", "1")))), operation, "Discard");
            // Neither operation adds a second shipment: InsertUpdate appends the track and
            // comment, Insert leaves both lists empty, and no "Insert" line is printed.
            Hashtable shipment = Assert.Single(Shop.Store.All("sales_order_shipment"));
            Assert.Equal(tracks, Lines(shipment, "tracks").Select(track => track["number"]));
            Assert.Equal(comments, Lines(shipment, "comments").Select(comment => comment["comment"]));
            Assert.DoesNotContain("Insert", output);
        }

        // The same order line twice fails the first document; the next record is still read as a document.
        [Theory]
        [InlineData("Invoice", "Retry")]
        [InlineData("Shipment", "Discard")]
        public void FailedDetailRowLeavesTheNextRecordToBeRead(string type, string errorAction)
        {
            AddOrder();
            string detail = type + "Detail";
            // The first record names item 7 twice and fails on the duplicate; the second record
            // names item 8 only.
            string output = Push(type, Recs(type,
                Rec("MagentoOrderID", Order, Recs(detail, Rec("item_id", "7", "quantity", "1"), Rec("item_id", "7", "quantity", "1"))),
                Rec("MagentoOrderID", Order, Recs(detail, Rec("item_id", "8", "quantity", "1")))), "InsertUpdate", errorAction);
            Assert.Contains("Error " + detail, output);
            // Document requires exactly one document for the order, so this also shows the failed
            // first record made none.
            Assert.Equal("8", Assert.Single(Lines(Document(type == "Invoice" ? "sales_order_invoice" : "sales_order_shipment"), "items"))["order_item_id"]);
        }

        [Fact]
        public void InvoiceImportCreatesInvoice()
        {
            AddOrder();
            // SendEmail "TRUE" sets is_customer_notified on the invoice comment to "1"; the
            // quantity 3 is the whole ordered quantity of item 7.
            string output = Push("Invoice", Recs("Invoice", Rec("InvoiceNumber", null, "MagentoOrderID", Order, "Comment", "Paid.", "SendEmail", "TRUE",
                Recs("InvoiceDetail", Rec("item_id", "7", "quantity", "3")))), "InsertUpdate", "Continue");
            Hashtable invoice = Document("sales_order_invoice");
            Hashtable item = Assert.Single(Lines(invoice, "items"));
            Assert.Equal("7", item["order_item_id"]);
            Assert.Equal("3", item["qty"]);
            Hashtable comment = Assert.Single(Lines(invoice, "comments"));
            Assert.Equal("Paid.", comment["comment"]);
            Assert.Equal("1", comment["is_customer_notified"]);
            Assert.Contains("Insert Invoice", output);
        }

        [Fact]
        public void ExistingInvoiceIsNotCreatedTwice()
        {
            AddOrder();
            Add("sales_order_invoice", "increment_id", "300000009", "order_increment_id", Order, "items", new ArrayList(), "comments", new ArrayList());
            // The InvoiceNumber matches the stored invoice, so InsertUpdate creates nothing and
            // prints no "Insert".
            string output = Push("Invoice", Recs("Invoice", Rec("InvoiceNumber", "300000009", "MagentoOrderID", Order,
                Recs("InvoiceDetail", Rec("item_id", "7", "quantity", "3")))), "InsertUpdate", "Continue");
            Assert.Single(Shop.Store.All("sales_order_invoice"));
            Assert.DoesNotContain("Insert", output);
        }

        [Fact]
        public void CreditMemoImportCreatesCreditMemo()
        {
            AddOrder();
            // CreditMemo fields use their own names (Order_Id, Order_Item_Id, Qty) and error
            // actions; Adjustment_Negative is stored as adjustment_negative.
            string output = Push("CreditMemo", Recs("CreditMemo", Rec("Order_Id", Order, "Comment", "Returned.", "Notify_Customer", "1", "Adjustment_Negative", "5", "Shipping_Amount", "0",
                Recs("CreditMemoItem", Rec("Order_Item_Id", "7", "Qty", "1")))), "Insert", "IgnoreCurrent");
            Hashtable memo = Document("sales_order_creditmemo");
            Hashtable item = Assert.Single(Lines(memo, "items"));
            Assert.Equal("7", item["order_item_id"]);
            Assert.Equal("1", item["qty"]);
            Assert.Equal("5", memo["adjustment_negative"]);
            Hashtable comment = Assert.Single(Lines(memo, "comments"));
            Assert.Equal("Returned.", comment["comment"]);
            Assert.Equal("1", comment["is_customer_notified"]);
            Assert.Contains("Insert CreditMemo", output);
        }

        [Fact]
        public void CreditMemoItemRowsForOneOrderLineAreSummed()
        {
            AddOrder();
            Push("CreditMemo", Recs("CreditMemo", Rec("Order_Id", Order,
                Recs("CreditMemoItem", Rec("Order_Item_Id", "7", "Qty", "2"), Rec("Order_Item_Id", "7", "Qty", "1")))), "Insert", "IgnoreCurrent");
            Assert.Equal("3", Assert.Single(Lines(Document("sales_order_creditmemo"), "items"))["qty"]);
        }

        /// <summary>
        /// With StopCurrent the memo is still made from item 8 alone; with IgnoreCurrent no memo is
        /// made. In both cases the unreadable quantity is audited.
        /// </summary>
        [Theory]
        [InlineData("StopCurrent", true)]
        [InlineData("IgnoreCurrent", false)]
        public void UnreadableCreditMemoQtyDropsTheItemOrTheMemo(string errorAction, bool memoMade)
        {
            AddOrder();
            string output = Push("CreditMemo", Recs("CreditMemo", Rec("Order_Id", Order,
                Recs("CreditMemoItem", Rec("Order_Item_Id", "7", "Qty", "two"), Rec("Order_Item_Id", "8", "Qty", "1")))), "Insert", errorAction);
            Assert.Contains("Error CreditMemoItem: Error whilst processing Credit Memo Item. The Item record will be discarded. - Qty could not be parsed to an int.", output);
            Assert.Equal(memoMade, Made("CreditMemo"));
            if (memoMade)
            {
                Assert.Equal("8", Assert.Single(Lines(Document("sales_order_creditmemo"), "items"))["order_item_id"]);
            }
        }

        [Theory]
        [InlineData("SalesOrder", "Discard", true)]
        [InlineData("SalesOrder", "Resave", true)]
        [InlineData("SalesOrder", "Cancel", false)]
        [InlineData("Shipment", "Discard", true)]
        [InlineData("Shipment", "Resave", true)]
        [InlineData("Shipment", "Cancel", false)]
        [InlineData("Invoice", "Continue", true)]
        [InlineData("Invoice", "Retry", true)]
        [InlineData("Invoice", "Abort", false)]
        [InlineData("CreditMemo", "IgnoreCurrent", true)]
        [InlineData("CreditMemo", "StopCurrent", true)]
        [InlineData("CreditMemo", "StopAll", false)]
        public void UnknownOrderIsAuditedAndTheErrorActionDecidesWhetherTheRunGoesOn(string type, string errorAction, bool goesOn)
        {
            AddOrder();
            // The first record names an order that does not exist and the second names the real
            // one, so Made is true only if the run went on to the second record.
            string output = Push(type, Recs(type, Record(type, "999999999", "9"), Record(type, Order, "8")), "InsertUpdate", errorAction);
            // Both wordings of the missing-order message are accepted.
            Assert.Matches("Error " + type + ": .* - Requested order (not exists|does not exist)\\.", output);
            Assert.Equal(goesOn, Made(type));
        }

        [Theory]
        [InlineData("SalesOrder", "Error SalesOrder: Error whilst processing Sales Order record.  The entry will be discarded. - 'increment_id' field not set.")]
        [InlineData("CreditMemo", "Error CreditMemo: No Magento Order_Id value mapped.")]
        [InlineData("Shipment", null)]
        [InlineData("Invoice", null)]
        public void RecordWithoutOrderNumberMakesNothing(string type, string error)
        {
            AddOrder();
            // CreditMemo takes IgnoreCurrent because its error actions have other names than the
            // other three imports' Discard.
            string output = Push(type, Recs(type, Record(type, null, "8")), "InsertUpdate", type == "CreditMemo" ? "IgnoreCurrent" : "Discard");
            Assert.False(Made(type));
            // SalesOrder and CreditMemo audit an error, while Shipment and Invoice print only
            // their "Process" line; in every case nothing is made.
            Assert.Equal(error != null, output.Contains("Error"));
            Assert.Contains(error ?? "Process " + type, output);
        }

        private Hashtable AddOrder()
        {
            // Items 7 (qty 3) and 8 (qty 4) are the order lines the inputs refer to; the empty
            // status_history list lets LastHistory return null until a comment is added.
            return Add("sales_order", "increment_id", Order, "store_id", "3", "status", "pending", "status_history", new ArrayList(), "items", new ArrayList
            {
                Entity("item_id", "7", "sku", "GATE-01", "qty_ordered", "3"),
                Entity("item_id", "8", "sku", "HINGE-01", "qty_ordered", "4")
            });
        }

        /// <summary>
        /// Whether the import left its mark on the test's order: a comment, or a document for it.
        /// </summary>
        private bool Made(string type)
        {
            // A sales-order import counts as made once the order has any history entry.
            if (type == "SalesOrder")
            {
                return LastHistory(Shop.Store.Find("sales_order", "increment_id", Order)) != null;
            }
            // Any type other than Shipment or Invoice is read as CreditMemo.
            string resource = type == "Shipment" ? "sales_order_shipment" : type == "Invoice" ? "sales_order_invoice" : "sales_order_creditmemo";
            return Shop.Store.All(resource).Any(document => (string)document["order_increment_id"] == Order);
        }

        private Hashtable Document(string resource)
        {
            // Fails the test unless exactly one document of this resource belongs to the test's
            // order.
            return Assert.Single(Shop.Store.All(resource), document => (string)document["order_increment_id"] == Order);
        }

        private static Hashtable LastHistory(Hashtable order)
        {
            // LastOrDefault returns null when the history is empty.
            return Lines(order, "status_history").LastOrDefault();
        }

        private static Hashtable[] Lines(Hashtable entity, string field)
        {
            // The field must hold a list of Hashtables; the copy to an array lets asserts take
            // single elements and index them.
            return ((IList)entity[field]).Cast<Hashtable>().ToArray();
        }

        /// <summary>
        /// The smallest record of each import for an order (null: the order number field unset) and one order item.
        /// </summary>
        private static string Record(string type, string orderId, string itemId)
        {
            // A null orderId leaves the order-number field unset, because Rec omits the value
            // attribute for a null value.
            switch (type)
            {
                case "SalesOrder": return Rec("increment_id", orderId, "Comment", "Seen.");
                case "Shipment": return Rec("MagentoOrderID", orderId, Recs("ShipmentDetail", Rec("item_id", itemId, "quantity", "1")));
                case "Invoice": return Rec("MagentoOrderID", orderId, Recs("InvoiceDetail", Rec("item_id", itemId, "quantity", "1")));
                default: return Rec("Order_Id", orderId, Recs("CreditMemoItem", Rec("Order_Item_Id", itemId, "Qty", "1")));
            }
        }

        private static string Recs(string name, params string[] records)
        {
            // Joins the given records under one Records element named after the record type or
            // detail type.
            return "<Records name=\"" + name + "\">" + string.Concat(records) + "</Records>";
        }

        /// <summary>
        /// Field name/value pairs (a null value declares the field unset); an entry starting with '&lt;' is child records.
        /// </summary>
        private static string Rec(params string[] parts)
        {
            // Example: Rec("Qty", "1", Recs(...)) gives <Record><Field name="Qty"
            // value="1"/><Records ...>...</Records></Record>.
            StringBuilder xml = new StringBuilder("<Record>");
            for (int i = 0; i < parts.Length; i++)
            {
                // Only name positions reach this check, since the value after each name is skipped
                // below, so a null value is never tested here.
                if (parts[i].StartsWith("<"))
                {
                    xml.Append(parts[i]);
                    continue;
                }
                // A name must be followed by its value entry; a null value writes a Field with no
                // value attribute, which marks the field as unset.
                xml.Append("<Field name=\"" + parts[i] + "\"" + (parts[i + 1] == null ? "" : " value=\"" + parts[i + 1] + "\"") + "/>");
                // Steps over the value just written, so the loop moves on by pairs.
                i++;
            }
            return xml.Append("</Record>").ToString();
        }
    }
}

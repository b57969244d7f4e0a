using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Realisable.Connectors;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using Realisable.Resources;
using Realisable.Utils.DTO;
using Xunit;

namespace ObviNo.Connectors45.Magento.Tests
{
    /// <summary>
    /// The export jobs (PullDataInterop through the example) and the export metadata (PullMetaExtender).
    /// </summary>
    public class PullTests : StandInTest
    {
        /// <summary>
        /// Static so one server outlives the separate class instance xUnit builds for each test; it
        /// stays null until the first test that calls Database.
        /// </summary>
        private static SqlServerStandIn.Server _database;

        // The shop's store views: an export without Option5 downloads from each of them.
        public PullTests()
        {
            // xUnit constructs the class once per test, so these two store rows are added before
            // every test; Option5 store lists in the tests pick from ids 1 and 2.
            Add("store", "store_id", "1");
            Add("store", "store_id", "2");
        }

        /// <summary>
        /// Each theory case runs the same data in "test" and "normal" mode, so both modes must give
        /// the same printed records.
        /// </summary>
        [Theory]
        [InlineData("test")]
        [InlineData("normal")]
        public void CustomerExportOfTheRequestedStore(string mode)
        {
            // The customers sit in different stores, so the Option5=2 run must leave out customer
            // 7 and print only customer 8 together with its nested address.
            Add("customer", "customer_id", "7", "email", "kim@example.com", "store_id", "1");
            Add("customer", "customer_id", "8", "email", "lee@example.com", "store_id", "2");
            Add("customer_address", "customer_id", "8", "city", "Leeds");
            string output = Run("pull", "Customer", mode, "Option5=2");
            Assert.DoesNotContain("kim@example.com", output);
            Assert.Contains("email=lee@example.com", output);
            // The address is a child record, so its line starts with two spaces under the customer
            // line.
            Assert.Contains("  CustomerAddress: city=Leeds", output);
        }

        [Theory]
        [InlineData("test")]
        [InlineData("normal")]
        public void OrderExportWithDetailsOptionsPaymentAndTransactions(string mode)
        {
            // Order item DESK-1 refers to this product, and its option id 5 refers to the custom
            // option below, whose "Red" value carries the price 2.0000 and sku RED.
            Add("catalog_product", "sku", "DESK-1");
            Add("catalog_product_custom_option", "option_id", "5", "title", "Colour", "type", "drop_down",
                "additional_fields", new ArrayList { Entity("title", "Blue", "sku", "BLUE"), Entity("title", "Red", "sku", "RED", "price", "2.0000") });
            // The serialized product_options names option 5 with value Red, so the detail's
            // options line joins price and sku from the product's option with the label and type
            // from the order line.
            Hashtable order = AddOrder("500000001", "1", "pending", Entity("item_id", "11", "sku", "DESK-1", "qty_ordered", "2.0000", "gift_wrap", "yes",
                "product_options", Php("label", "Colour", "value", "Red", "print_value", "Red", "option_id", "5", "option_type", "drop_down")));
            order["delivery_note"] = "Back door";
            // The payment holds a nested additional_information entity, which is printed one level
            // deeper than the OrderPayment line.
            order["payment"] = Entity("method", "checkmo", "amount_ordered", "80.0000", "additional_information", Entity("paypal_payer_id", "PAYER-9"));
            // The transaction refers to the order by the order_id the stored order carries, so it
            // is printed as the order's OrderPaymentTransaction child.
            Add("sales_order_transaction", "order_id", order["order_id"], "txn_id", "TX-7", "txn_type", "capture");

            // Option4 names an extra order-level field and Option6 an extra order-line field,
            // which is why delivery_note leads the Order line and gift_wrap ends the OrderDetail
            // line.
            string output = Run("pull", "Order", mode, "Option4=delivery_note", "Option6=gift_wrap");
            Assert.Matches("^Order: delivery_note=Back door, .*payment_method=checkmo", output);
            Assert.Matches("\n  OrderDetail: .*sku=DESK-1, gift_wrap=yes", output);
            Assert.Contains("    OrderDetailOptions: price=2.0000, sku=RED, title=Red, value=Red, label=Colour, option_type=drop_down", output);
            Assert.Contains("  OrderPayment: amount_ordered=80.0000, method=checkmo", output);
            Assert.Contains("    OrderPaymentAdditionalInformation: paypal_payer_id=PAYER-9", output);
            Assert.Matches("\n  OrderPaymentTransaction: .*txn_id=TX-7", output);
        }

        [Theory]
        [InlineData("test")]
        [InlineData("normal")]
        public void ItemExportWithTierPrices(string mode)
        {
            // The tier price list becomes one ItemTierPrice child per entry, with its fields
            // printed in name order.
            Add("catalog_product", "sku", "DESK-1", "name", "Desk", "price", "80.0000",
                "tier_price", new ArrayList { Entity("customer_group_id", "all", "website", "all", "qty", "3.0000", "price", "75.0000") });
            string output = Run("pull", "Item", mode);
            Assert.Matches("^Item: .*name=Desk, price=80.0000.*sku=DESK-1", output);
            Assert.Contains("  ItemTierPrice: customer_group_id=all, price=75.0000, qty=3.0000, website=all", output);
        }

        /// <summary>
        /// Test mode stops after 32 records while normal mode prints all 33 products; the count is
        /// of lines that start with the record name.
        /// </summary>
        [Theory]
        [InlineData("test", 32)]
        [InlineData("normal", 33)]
        public void ItemMasterExportIsCappedInTestMode(string mode, int expected)
        {
            // The attribute row names sku, and the asserted line shows the other product fields
            // too.
            Add("catalog_product_attribute", "attribute_code", "sku");
            for (int i = 1; i <= 33; i++)
            {
                Add("catalog_product", "sku", "SKU-" + i, "qty", "4", "type", "simple");
            }
            string output = Run("pull", "RAPIDWebSyncItemMaster", mode);
            Assert.Equal(expected, Regex.Matches(output, "^RAPIDWebSyncItemMaster: ", RegexOptions.Multiline).Count);
            // The first product added is printed with product_id=1.
            Assert.Contains("RAPIDWebSyncItemMaster: product_id=1, qty=4, sku=SKU-1, type=simple", output);
        }

        [Theory]
        [InlineData("test")]
        [InlineData("normal")]
        public void ItemCategoryExportWritesOneRecordPerCategory(string mode)
        {
            // Category 4's parent is 3, so the path for 4 is built as Furniture/Desks, and each
            // level gets its own category_level_N field.
            Add("catalog_category", "category_id", "3", "parent_id", "1", "name", "Furniture");
            Add("catalog_category", "category_id", "4", "parent_id", "3", "name", "Desks");
            // A product in two categories prints one record per category id, each ending its line
            // with that category's level fields.
            Add("catalog_product", "sku", "DESK-1", "category_ids", new ArrayList { "3", "4" });
            string output = Run("pull", "RAPIDWebSyncItemCategory", mode);
            Assert.Contains("sku=DESK-1, category_ids=3, categories=Furniture, category_level_1=Furniture\n", output);
            Assert.Contains("sku=DESK-1, category_ids=4, categories=Furniture/Desks, category_level_1=Furniture, category_level_2=Desks\n", output);
        }

        [Fact]
        public void InvoiceExport()
        {
            // AddDocument adds the one-line invoice and order 500000009; the comments list becomes
            // InvoiceComment children.
            AddDocument("sales_order_invoice", "600000001", "1", "grand_total", "80.0000", "comments", new ArrayList { Entity("comment", "Paid in full.") });
            string output = Run("pull", "Invoice", "test");
            Assert.Matches("^Invoice: .*grand_total=80.0000, increment_id=600000001", output);
            Assert.Matches("\n  InvoiceItem: .*qty=2.0000, sku=DESK-1", output);
            Assert.Contains("  InvoiceComment: comment=Paid in full.", output);
        }

        [Fact]
        public void ShipmentExport()
        {
            AddDocument("sales_order_shipment", "600000001", "1", "tracks", new ArrayList { Entity("carrier_code", "ups", "number", "1Z42") },
                "comments", new ArrayList { Entity("comment", "Left at the door.") });
            string output = Run("pull", "Shipment", "test");
            // The Shipment line shows increment_id before order_increment_id, and Ids relies on
            // that order of fields.
            Assert.Matches("^Shipment: .*increment_id=600000001, order_id=9, order_increment_id=500000009", output);
            Assert.Matches("\n  ShipmentDetail: .*qty=2.0000, sku=DESK-1", output);
            Assert.Contains("  ShipmentTracks: carrier_code=ups, number=1Z42", output);
            Assert.Contains("  ShipmentComments: comment=Left at the door.", output);
        }

        [Fact]
        public void CreditMemoExportWithTheOrdersPaymentAndBillingAddress()
        {
            AddDocument("sales_order_creditmemo", "600000001", "1", "grand_total", "15.0000", "comments", new ArrayList { Entity("comment", "Returned.") });
            string output = Run("pull", "CreditMemo", "test");
            Assert.Matches("^CreditMemo: .*grand_total=15.0000, increment_id=600000001.*order_increment_id=500000009", output);
            // AddDocument's billing street holds "1 Dock Road\nUnit 2", which the export splits at
            // the line break into billing_address_street1 and billing_address_street2.
            Assert.Matches("billing_address_city=Hull.*billing_address_street1=1 Dock Road, billing_address_street2=Unit 2, payment_method=checkmo", output);
            Assert.Matches("\n  CreditMemoItem: .*qty=2.0000, sku=DESK-1", output);
            Assert.Contains("  CreditMemoComment: comment=Returned.", output);
        }

        [Fact]
        public void MetaDataListsTheExportsAndValidateSettingsAddsCustomFields()
        {
            // The "meta pull" text lists each export as a "Name (Name)" heading, then its records,
            // and ends with the option labels.
            string output = Run("meta", "pull");
            Assert.Matches("\nOrder \\(Order\\)\n  Order: .*increment_id", output);
            Assert.Contains("\n  OrderPaymentTransaction: ", output);
            Assert.Contains("\nOption5: Comma-Separated Store_ID List", output);

            // A refused login keeps no settings, so the corrected ones fetch the metadata.
            PullMetaExtender meta = new PullMetaExtender();
            SystemConnectorDTO refused = System();
            refused.Password = "wrong";
            // The setter throws when the login fails; the next assignment with the right key must
            // then load the metadata.
            Assert.ThrowsAny<Exception>(() => meta.ConnectorSettings = refused);
            meta.ConnectorSettings = System();
            meta.ImportType = "Order";
            // Field looks up the import type, then exactly one record with that id, and returns
            // null if no field has that id.
            Assert.Equal("increment_id", Field(meta, "Order", "Order", "increment_id").Description);
            // The fourth and fifth entries hold the extra field lists; " gift_wrap , ," must still
            // add gift_wrap even with its spaces and empty items.
            meta.ValidateSettings(new TransformDefinition(), meta.GetReaderOptions("en"), new[] { "", "", "", "delivery_note", " gift_wrap , ,", "" });
            meta.ImportType = "Order";
            Assert.Equal("delivery_note", Field(meta, "Order", "Order", "delivery_note").Description);
            Assert.NotNull(Field(meta, "Order", "OrderDetail", "gift_wrap"));
            // The order-line field is added to CreditMemoItem as well as OrderDetail.
            Assert.NotNull(Field(meta, "CreditMemo", "CreditMemoItem", "gift_wrap"));
            // The using block disposes the bitmap once its width has been read.
            using (System.Drawing.Bitmap logo = meta.ConnectorBitmap)
            {
                Assert.True(logo.Width > 0);
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            // The error text is taken from ToString, so the "Access denied" words may come from an
            // inner exception.
            Exception error = Assert.ThrowsAny<Exception>(() => RunAs("wrong", "pull", "Customer", "test"));
            Assert.Contains("Access denied", error.ToString());
        }

        [Fact]
        public void MissingChildRecordsReadAsNone()
        {
            Add("customer", "customer_id", "7", "email", "kim@example.com", "store_id", "1");
            TransformDefinition transform = new TransformDefinition();
            transform.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, "Customer");
            // Disposing the reader at the end of the block closes it even when an assert fails.
            using (PullDataInterop reader = new PullDataInterop())
            {
                // Passing true reads in test mode; the single customer gives exactly one MoveNext
                // that returns true.
                reader.Initialise(transform, true, System());
                Assert.True(reader.MoveNext());
                // The customer has no group rows, so MoveChild returns false rather than throwing.
                Assert.False(reader.MoveChild("CustomerGroup"));
                Assert.False(reader.MoveNext());
            }
        }

        /// <summary>
        /// The two modes fail differently on an unknown type: test mode throws
        /// NotImplementedException and normal mode XmlException.
        /// </summary>
        [Theory]
        [InlineData(true, typeof(NotImplementedException))]
        [InlineData(false, typeof(XmlException))]
        public void UnknownImportTypeFails(bool testMode, Type expected)
        {
            TransformDefinition transform = new TransformDefinition();
            transform.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, "Bogus");
            Assert.IsType(expected, Record.Exception(() => new PullDataInterop().Initialise(transform, testMode, System())));
        }

        /// <summary>
        /// The orders are 500000001 (store 1, pending), 500000002 (store 1, processing), 500000003
        /// (store 2, complete) and 500000004 (store 2, pending). With no Option1 only pending
        /// orders come out. Option2=1 keeps the first match and -1 the last. With one store in
        /// Option5, Option3 picks that order even when its status is not pending. With stores 1,2
        /// Option3 has no effect.
        /// </summary>
        [Theory]
        [InlineData("", "500000001 500000004")]
        [InlineData("Option1=processing,complete", "500000002 500000003")]
        [InlineData("Option1=pending Option2=1", "500000001")]
        [InlineData("Option1=pending Option2=-1", "500000004")]
        [InlineData("Option1=pending,processing,complete Option5=1 Option3=500000002", "500000002")]
        [InlineData("Option2=1 Option5=2 Option3=500000003", "500000003")]
        [InlineData("Option3=500000003", "500000001 500000004")]
        [InlineData("Option1=pending Option5=2", "500000004")]
        [InlineData("Option1=pending Option5=1,2 Option3=500000004", "500000001 500000004")]
        public void OrderOptionsFilter(string options, string expected)
        {
            AddOrder("500000001", "1", "pending");
            AddOrder("500000002", "1", "processing");
            AddOrder("500000003", "2", "complete");
            AddOrder("500000004", "2", "pending");
            // The options string is split on spaces so each OptionN=value becomes its own Run
            // argument after the type and mode.
            string output = Run("pull", new[] { "Order", "test" }.Concat(options.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
            Assert.Equal(expected, Ids(output, "Order"));
        }

        [Theory]
        [InlineData("Invoice", "sales_order_invoice")]
        [InlineData("Shipment", "sales_order_shipment")]
        [InlineData("CreditMemo", "sales_order_creditmemo")]
        public void DocumentOptionsFilter(string importType, string resource)
        {
            AddDocument(resource, "600000001", "1");
            AddDocument(resource, "600000002", "1");
            AddDocument(resource, "600000003", "2");
            // Store 1 holds 600000001 and 600000002 and store 2 holds 600000003, so the first two
            // documents are 1 and 2 and the last one is 3.
            Assert.Equal("600000001 600000002", Ids(Run("pull", importType, "test", "Option2=2"), importType));
            Assert.Equal("600000003", Ids(Run("pull", importType, "test", "Option2=-1"), importType));
            Assert.Equal("600000002", Ids(Run("pull", importType, "test", "Option5=1", "Option3=600000002"), importType));
            // Several stores: Option3 is not used, the stores' lists are joined in Option5's order.
            Assert.Equal("600000001 600000002", Ids(Run("pull", importType, "test", "Option5=2,1", "Option3=600000002", "Option2=-2"), importType));
        }

        [Theory]
        [InlineData("Invoice", "sales_order_invoice")]
        [InlineData("Shipment", "sales_order_shipment")]
        [InlineData("CreditMemo", "sales_order_creditmemo")]
        public void NormalModeDocumentExportStartsWhereTheLastRunStopped(string importType, string resource)
        {
            // Database empties the LOOKUP table, so the first normal run starts with no stored
            // position and returns both documents.
            Database();
            AddDocument(resource, "600000001", "1");
            AddDocument(resource, "600000002", "2");
            Assert.Equal("600000001 600000002", Ids(Run("pull", importType, "normal", "Option5=1,2"), importType));
            AddDocument(resource, "600000003", "2");
            // The second run returns only the document added after the first run.
            Assert.Equal("600000003", Ids(Run("pull", importType, "normal", "Option5=1,2"), importType));
        }

        [Fact]
        public void NormalModeStopsOnDuplicateLookupRows()
        {
            int count;
            SqlServerStandIn.LookupTable table = Database();
            // Both rows share LOOKUPID and LKUPKEY, so the lookup for the invoice export has two
            // matches.
            table.Execute("INSERT INTO LOOKUP(LOOKUPID, LKUPKEY, FLD01) VALUES ('ECIMAG', 'Magento-INV-1', '1')", out count);
            table.Execute("INSERT INTO LOOKUP(LOOKUPID, LKUPKEY, FLD01) VALUES ('ECIMAG', 'Magento-INV-1', '5')", out count);
            AddDocument("sales_order_invoice", "600000001", "1");
            // With two matching lookup rows the normal run throws instead of picking one of them.
            Exception error = Assert.ThrowsAny<Exception>(() => Run("pull", "Invoice", "normal", "Option5=1"));
            Assert.Contains("more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = 'Magento-INV-1'", error.Message);
        }

        /// <summary>
        /// The LOOKUP table of the SQL Server stand-in at the address in the tests' App.config, empty
        /// before each test. The stand-in runs until the tests end, as the client pools its connections.
        /// </summary>
        private static SqlServerStandIn.LookupTable Database()
        {
            if (_database == null)
            {
                _database = new SqlServerStandIn.Server();
                // Started only once, on the first call; later calls reuse the running server.
                _database.Start(14331);
            }
            // Only the rows are cleared, so each test that calls this starts with an empty LOOKUP
            // table on the same server.
            _database.Table.Rows.Clear();
            return _database.Table;
        }

        private Hashtable AddOrder(string incrementId, string storeId, string status, params Hashtable[] items)
        {
            // Each item entity passed in becomes one element of the order's items list; with none
            // the list is empty.
            return Add("sales_order", "increment_id", incrementId, "store_id", storeId, "status", status, "items", new ArrayList(items));
        }

        /// <summary>
        /// An invoice, shipment or credit memo of one line for order 500000009, which is added with it.
        /// </summary>
        private void AddDocument(string resource, string incrementId, string storeId, params object[] pairs)
        {
            // Order 9 is added only once per shop, so several documents in one test share the same
            // order.
            if (Shop.Store.Find("sales_order", "order_id", "9") == null)
            {
                Hashtable order = AddOrder("500000009", "1", "complete");
                // order_id is set to "9" by hand because the documents below refer to the order
                // through that value.
                order["order_id"] = "9";
                order["payment"] = Entity("method", "checkmo");
                order["billing_address"] = Entity("city", "Hull", "street", "1 Dock Road\nUnit 2");
            }
            // The caller's pairs go in first; increment_id, store_id, order_id and items are then
            // set over them, so pairs cannot change those four fields.
            Hashtable document = Add(resource, pairs);
            document["increment_id"] = incrementId;
            document["store_id"] = storeId;
            document["order_id"] = "9";
            document["items"] = new ArrayList { Entity("sku", "DESK-1", "qty", "2.0000") };
        }

        /// <summary>
        /// PHP-serialized product_options holding one option of these key/value pairs.
        /// </summary>
        private static string Php(params string[] pairs)
        {
            // Builds nested PHP-serialized arrays: the outer array's "options" key holds a list of
            // one array, which holds pairs.Length/2 string entries. Each string is written as
            // s:length:"text"; so "label","Colour" becomes s:5:"label";s:6:"Colour"; and ten
            // strings give an a:5 array. An odd trailing string is still written but is not
            // counted.
            return "a:1:{s:7:\"options\";a:1:{i:0;a:" + pairs.Length / 2 + ":{" + string.Concat(pairs.Select(text => "s:" + text.Length + ":\"" + text + "\";")) + "}}}";
        }

        /// <summary>
        /// The increment ids of the printed top-level records.
        /// </summary>
        private static string Ids(string output, string record)
        {
            // \b stops the match inside order_increment_id, since '_' is a word character, and the
            // lazy .*? takes the first increment_id on each line. The ids are joined by single
            // spaces in the order they were printed.
            return string.Join(" ", Regex.Matches(output, "^" + record + ": .*?\\bincrement_id=(\\w+)", RegexOptions.Multiline).Cast<Match>().Select(match => match.Groups[1].Value));
        }

        private SystemConnectorDTO System()
        {
            return new SystemConnectorDTO("Magento") { ConnectionString = Shop.Url, UserId = User, Password = Key };
        }

        private static FieldAttributes Field(PullMetaExtender meta, string importType, string record, string field)
        {
            // Single throws if the import type does not have exactly one record with that id;
            // SingleOrDefault returns null when the field is absent.
            return meta.MetaDataDocument[importType].Single(r => r.Id == record).Fields.SingleOrDefault(f => f.Id == field);
        }
    }
}

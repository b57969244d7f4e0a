/*
 * Tests of the item imports. AddShopData seeds the Default attribute set (id 9) and product OLD-1.
 * Each test then pushes Item or ItemBatch records built by F, Record and Records, with an
 * operation and an error action. Each test checks the comma-joined first words of the printed
 * lines from Audit and the catalog_product rows in Shop.Store. Tier and group prices travel as
 * nested Records, and Prices flattens the stored lists into slash-joined strings for comparison.
 */
using System.Collections;
using System.Linq;
using Xunit;

namespace ObviNo.Connectors45.Magento.Tests
{
    public class ItemImportTests : StandInTest
    {
        // The Default attribute set and an existing product OLD-1 with stock and one tier price.
        private void AddShopData()
        {
            // Set 9 is the value a new Item product is expected to get in its set field.
            Add("catalog_product_attribute_set", "set_id", "9", "name", "Default");
            // OLD-1 starts with price 10.00, qty 1, out of stock and a tier_price list of one
            // entry, 9.00 from qty 3. The updates are expected to replace that list, not append to
            // it.
            Add("catalog_product", "product_id", "40", "sku", "OLD-1", "name", "Old", "price", "10.00", "qty", "1", "is_in_stock", "0",
                "tier_price", new ArrayList { Entity("customer_group_id", "all", "website", "all", "qty", "3", "price", "9.00") });
        }

        /// <summary>
        /// Without a value no value attribute is written, which is how ItemWithoutSku sends an SKU
        /// field that has no value.
        /// </summary>
        private static string F(string name, string value = null)
        {
            return value == null ? "<Field name=\"" + name + "\"/>" : "<Field name=\"" + name + "\" value=\"" + value + "\"/>";
        }

        private static string Records(string name, params string[] records)
        {
            return "<Records name=\"" + name + "\">" + string.Concat(records) + "</Records>";
        }

        private static string Record(params string[] fields)
        {
            return "<Record>" + string.Concat(fields) + "</Record>";
        }

        // The printed audit lines other than Process, without their messages.
        private static string Audit(string output)
        {
            // Only the first space-separated word of each line is kept, so "Error ..." becomes
            // "Error", and the words are joined by commas. Output holding only Process lines gives
            // "", which the Delete case expects.
            return string.Join(",", output.Split('\n').Select(line => line.Split(' ')[0].Trim()).Where(line => line != "" && line != "Process"));
        }

        private Hashtable Product(string sku)
        {
            // SingleOrDefault gives null for an SKU the shop lacks, which several tests assert.
            return Shop.Store.All("catalog_product").SingleOrDefault(p => (string)p["sku"] == sku);
        }

        private static string[] Prices(Hashtable product, string list, params string[] fields)
        {
            // Each entry of the named list becomes its requested fields joined by "/". For
            // example, group 2, website 1, qty 5 and price 195.00 give "2/1/5/195.00". A key that
            // is absent yields an empty part.
            return ((IList)product[list]).Cast<Hashtable>().Select(p => string.Join("/", fields.Select(f => p[f]))).ToArray();
        }

        [Fact]
        public void ItemImport()
        {
            AddShopData();
            // OLD-1 is expected to be updated and NEW-1 created, with Continue as the error
            // action.
            string output = Push("Item", Records("Item",
                Record(F("SKU", "OLD-1"), F("Name", "Oak Door"), F("Price", "209.00"), F("Inventory", "12"), F("Is_In_Stock", "1"),
                    Records("ItemTierPrice", Record(F("Customer_Group_Id", "2"), F("Website", "1"), F("Qty", "5"), F("Price", "195.00")))),
                Record(F("SKU", "NEW-1"), F("Name", "Hinge"), F("Price", "6.50"), F("Websites", "1,2"), F("Inventory", "250"),
                    Records("ItemTierPrice", Record(F("Customer_Group_Id", "all"), F("Website", "all"), F("Qty", "10"), F("Price", "5.90"))))),
                "InsertUpdate", "Continue");

            Assert.Equal("Update,Insert", Audit(output));
            Hashtable old = Product("OLD-1");
            // Values are compared as the sent strings, so "209.00" must stay "209.00".
            Assert.Equal(new object[] { "Oak Door", "209.00", "12", "1" }, new[] { old["name"], old["price"], old["qty"], old["is_in_stock"] });
            Assert.Equal(new[] { "2/1/5/195.00" }, Prices(old, "tier_price", "customer_group_id", "website", "qty", "price"));
            Hashtable created = Product("NEW-1");
            // The record sends none of type, set, tax class, visibility, status or weight, yet the
            // test expects "simple", "9", "2", "4", "1" and "1" for them.
            Assert.Equal(new object[] { "simple", "9", "Hinge", "6.50", "250", "2", "4", "1", "1" },
                new[] { created["type"], created["set"], created["name"], created["price"], created["qty"], created["tax_class_id"], created["visibility"], created["status"], created["weight"] });
            // The Websites text "1,2" is expected to be stored as a list of two entries.
            Assert.Equal(new[] { "1", "2" }, ((IList)created["websites"]).Cast<object>());
            Assert.Equal(new[] { "all/all/10/5.90" }, Prices(created, "tier_price", "customer_group_id", "website", "qty", "price"));
        }

        [Fact]
        public void ItemBatchImport()
        {
            AddShopData();
            // The batch uses lowercase shop field names, such as qty where Item uses Inventory,
            // and OLD-1 also gets a group price.
            string output = Push("ItemBatch", Records("ItemBatch",
                Record(F("sku", "OLD-1"), F("name", "Oak Door"), F("price", "209.00"), F("qty", "12"), F("is_in_stock", "1"),
                    Records("ItemBatchTierPrice", Record(F("customer_group_id", "2"), F("website", "1"), F("qty", "5"), F("price", "195.00"))),
                    Records("ItemBatchGroupPrice", Record(F("group", "Wholesale"), F("price", "180.00"), F("website_id", "1")))),
                Record(F("sku", "NEW-1"), F("name", "Hinge"), F("price", "6.50"), F("qty", "250"), F("is_in_stock", "1"),
                    Records("ItemBatchTierPrice", Record(F("customer_group_id", "all"), F("qty", "10"), F("price", "5.90"))))));

            Assert.Equal("Update,Insert", Audit(output));
            Hashtable old = Product("OLD-1");
            // OLD-1 keeps product_id 40, so the update is expected to change the product in place.
            Assert.Equal(new object[] { "40", "Oak Door", "209.00", "12", "1" }, new[] { old["product_id"], old["name"], old["price"], old["qty"], old["is_in_stock"] });
            Assert.Equal(new[] { "2/1/5/195.00" }, Prices(old, "tier_price", "customer_group_id", "website", "qty", "price"));
            Assert.Equal(new[] { "Wholesale/180.00/1" }, Prices(old, "group_price", "group", "price", "website_id"));
            Hashtable created = Product("NEW-1");
            Assert.Equal(new object[] { "Hinge", "6.50", "250", "1" }, new[] { created["name"], created["price"], created["qty"], created["is_in_stock"] });
            // NEW-1's tier row sends no website, so that field is left out of the comparison.
            Assert.Equal(new[] { "all/10/5.90" }, Prices(created, "tier_price", "customer_group_id", "qty", "price"));
        }

        // OLD-1 exists, NEW-1 does not: update needs the Update flag (a missing SKU is then passed
        // over), create the Insert flag; Insert alone skips the lookup and creates, which the shop refuses for OLD-1.
        [Theory]
        [InlineData("InsertUpdate", "Update,Insert", "Renamed", true)]
        [InlineData("Update", "Update", "Renamed", false)]
        [InlineData("Insert", "Error,Insert", "Old", true)]
        public void ItemUpdateOperations(string operation, string audit, string oldName, bool created)
        {
            AddShopData();
            // Continue lets the second record run after the first is refused.
            string output = Push("Item", Records("Item", Record(F("SKU", "OLD-1"), F("Name", "Renamed")), Record(F("SKU", "NEW-1"), F("Name", "Fresh"))),
                operation, "Continue");

            Assert.Equal(audit, Audit(output));
            // Under Update, NEW-1 is neither created nor audited, so the audit is just "Update".
            Assert.Equal(oldName, Product("OLD-1")["name"]);
            Assert.Equal(created, Product("NEW-1") != null);
        }

        // InsertUpdate sends "create", Update "update", Insert "xcreate"; the shop answers per SKU,
        // and a Delete sends nothing.
        [Theory]
        [InlineData("InsertUpdate", "Update,Insert", "Renamed", true)]
        [InlineData("Update", "Update,Warning", "Renamed", false)]
        [InlineData("Insert", "Warning,Insert", "Old", true)]
        [InlineData("Delete", "", "Old", false)]
        public void ItemBatchUpdateOperations(string operation, string audit, string oldName, bool created)
        {
            AddShopData();
            // No error action is passed here, unlike in the Item tests.
            string output = Push("ItemBatch", Records("ItemBatch", Record(F("sku", "OLD-1"), F("name", "Renamed")), Record(F("sku", "NEW-1"), F("name", "Fresh"))),
                operation);

            // A record that its operation does not allow is expected to give Warning rather than
            // Error, and Delete is expected to give an empty audit.
            Assert.Equal(audit, Audit(output));
            Assert.Equal(oldName, Product("OLD-1")["name"]);
            Assert.Equal(created, Product("NEW-1") != null);
        }

        // A record without SKU: Abort stops the import, Retry audits it as an update, Continue drops it.
        [Theory]
        [InlineData("Continue", "Error,Insert", true)]
        [InlineData("Abort", "Error", false)]
        [InlineData("Retry", "Error,Update,Insert", true)]
        public void ItemWithoutSku(string errorAction, string audit, bool created)
        {
            AddShopData();
            string output = Push("Item", Records("Item", Record(F("SKU"), F("Name", "Nameless")), Record(F("SKU", "NEW-1"), F("Name", "Fresh"))),
                "InsertUpdate", errorAction);

            // Retry expects an Update line between the error and NEW-1's Insert.
            Assert.Equal(audit, Audit(output));
            Assert.Equal(created, Product("NEW-1") != null);
            // The message is expected under every error action, Abort included.
            Assert.Contains("No SKU field mapped.", output);
        }

        // A tier price without Website: Continue drops only that row, Retry drops the product and
        // goes on with the next one, Abort stops.
        [Theory]
        [InlineData("Continue", "Error,Insert,Insert", true)]
        [InlineData("Retry", "Error,Error,Update,Insert", false)]
        [InlineData("Abort", "Error,Error", false)]
        public void ItemTierPriceWithoutWebsite(string errorAction, string audit, bool created)
        {
            AddShopData();
            // The first tier row of NEW-1 lacks Website and the second is complete; NEW-2 has no
            // tier prices.
            string output = Push("Item", Records("Item", Record(F("SKU", "NEW-1"), F("Name", "Fresh"), Records("ItemTierPrice",
                Record(F("Customer_Group_Id", "all"), F("Qty", "2"), F("Price", "1.00")),
                Record(F("Customer_Group_Id", "all"), F("Website", "all"), F("Qty", "5"), F("Price", "0.90")))),
                Record(F("SKU", "NEW-2"), F("Name", "Next"))),
                "InsertUpdate", errorAction);

            // Under Retry and Abort the expected audit starts with two Error words for the one bad
            // tier row.
            Assert.Equal(audit, Audit(output));
            Assert.Contains("Website must be set on Tier Price", output);
            Assert.Equal(created, Product("NEW-1") != null);
            Assert.Equal(errorAction != "Abort", Product("NEW-2") != null);
            if (created)
            {
                // Only the complete tier row, qty 5 at 0.90, is expected to remain.
                Assert.Equal(new[] { "5/0.90" }, Prices(Product("NEW-1"), "tier_price", "qty", "price"));
            }
        }

        // The code rejects a record without sku before the mass update: Cancel then sends nothing,
        // Discard logs it and sends the rest.
        [Theory]
        [InlineData("Cancel", "Error", false)]
        [InlineData("Discard", "Error,Insert", true)]
        public void ItemBatchWithoutSku(string errorAction, string audit, bool created)
        {
            AddShopData();
            // The first record has no sku field at all, not merely one without a value.
            string output = Push("ItemBatch", Records("ItemBatch", Record(F("name", "Nameless")), Record(F("sku", "NEW-1"), F("name", "Fresh"))),
                "InsertUpdate", errorAction);

            Assert.Equal(audit, Audit(output));
            Assert.Equal(created, Product("NEW-1") != null);
        }

        // The shop answers an error for BAD-1: it is logged with its SKU; Cancel stops the results
        // there, Discard goes on. The shop has already stored NEW-1 either way.
        [Theory]
        [InlineData("Cancel", "Error")]
        [InlineData("Discard", "Error,Insert")]
        public void ItemBatchErrorAnswer(string errorAction, string audit)
        {
            AddShopData();
            // Gates is not an attribute set that AddShopData adds, whereas Default is.
            string output = Push("ItemBatch", Records("ItemBatch",
                Record(F("sku", "BAD-1"), F("attribute_set", "Gates")), Record(F("sku", "NEW-1"), F("attribute_set", "Default"))),
                "InsertUpdate", errorAction);

            Assert.Equal(audit, Audit(output));
            // The shop's message is expected to be followed by " - " and the SKU.
            Assert.Contains("Unknown attribute set 'Gates'. - BAD-1", output);
            Assert.Null(Product("BAD-1"));
            Assert.NotNull(Product("NEW-1"));
        }
    }
}

/*
 * Tests of the customer imports: each test seeds shop tables through Add, pushes XML built by F,
 * Record and Records under an import name with an optional operation and error action, then checks
 * the rows in Shop.Store and the audit lines printed in the output. The CustomerBatch and Customer
 * imports are covered with the Insert, Update and InsertUpdate operations and several error
 * actions. Further tests cover multicalls to a stopped shop, the metadata push and
 * PushMetaExtender. Audit reduces the output to the "Action Import" prefixes that most tests
 * compare in order.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using CookComputing.XmlRpc;
using Realisable.Utils.DTO;
using Xunit;

namespace ObviNo.Connectors45.Magento.Tests
{
    public class CustomerImportTests : StandInTest
    {
        // Attribute codes (the batch field lists), a group, a region, customer 7 with address 70.
        private void AddShopData()
        {
            foreach (string code in new[] { "email", "firstname", "lastname", "group_id" })
            {
                Add("customer_attribute", "code", code);
            }
            foreach (string code in new[] { "firstname", "lastname", "street", "city", "region", "region_id", "country_id", "postcode", "telephone" })
            {
                Add("customer_address_attribute", "code", code);
            }
            // Group 5 is named Gold, so the tests that send group_id "gold" or Group_Id "Gold"
            // expect "5" to be stored.
            Add("customer_group", "customer_group_id", "5", "customer_group_code", "Gold");
            // Region 47 is Ohio in US, and Address gives Region "Ohio" and Country_Id "US", so
            // created addresses are expected to get region_id 47.
            Add("directory_region", "region_id", "47", "country_id", "US", "code", "OH", "name", "Ohio");
            // Customer 7 with address 70 is the existing pair that the update rows change; Stone
            // is the last name expected to survive when updates are not allowed.
            Add("customer", "customer_id", "7", "email", "eve@example.com", "firstname", "Eve", "lastname", "Stone");
            Add("customer_address", "customer_address_id", "70", "customer_id", "7", "city", "Akron");
        }

        /// <summary>
        /// Without a value the element has no value attribute at all, which is not the same as
        /// F(name, "") writing value="". Values are not XML-escaped, so callers pass only text
        /// without quotes, ampersands or angle brackets.
        /// </summary>
        private static string F(string name, string value = null)
        {
            return value == null ? "<Field name=\"" + name + "\"/>" : "<Field name=\"" + name + "\" value=\"" + value + "\"/>";
        }

        /// <summary>
        /// A Records element placed inside a Record carries a child list, such as
        /// CustomerAddressBatch under a CustomerBatch record.
        /// </summary>
        private static string Records(string name, params string[] records)
        {
            return "<Records name=\"" + name + "\">" + string.Concat(records) + "</Records>";
        }

        private static string Record(params string[] fields)
        {
            return "<Record>" + string.Concat(fields) + "</Record>";
        }

        // A complete address in Ohio, under the Customer import's field names or the batch import's.
        private static string Address(string prefix, string id, string city, bool batch = false)
        {
            // names[i] pairs with values[i]; with batch set the names are lowercased, so
            // "StreetLine1" becomes "streetline1" and "Country_Id" becomes "country_id".
            string[] names = { "Firstname", "Lastname", "StreetLine1", "City", "Region", "Country_Id", "Postcode", "Telephone" };
            string[] values = { "Kim", "Lee", "1 Elm St", city, "Ohio", "US", "44301", "555" };
            // The id field comes first and keeps its casing. For example, Address("Address_",
            // "70", "Toledo") yields Address_Customer_Address_Id=70, then Address_Firstname=Kim
            // through Address_City=Toledo. A null id or city gives a field with no value.
            return F(prefix + "Customer_Address_Id", id) + string.Concat(names.Select((name, i) => F(prefix + (batch ? name.ToLower() : name), values[i])));
        }

        // The printed audit lines other than Process, without error messages.
        private static string[] Audit(string output)
        {
            // Each line is cut at its first colon and trimmed, so "Error CustomerBatch: Customer
            // not exists." becomes "Error CustomerBatch". Blank lines and lines starting with
            // Process are dropped.
            return output.Split('\n').Select(line => line.Split(':')[0].Trim()).Where(line => line != "" && !line.StartsWith("Process")).ToArray();
        }

        private Hashtable FindCustomer(string email)
        {
            // SingleOrDefault gives null when no customer has the email and throws when two do, so
            // a duplicate insert also fails the calling test.
            return Shop.Store.All("customer").SingleOrDefault(c => (string)c["email"] == email);
        }

        [Fact]
        public void CustomerBatchImport()
        {
            AddShopData();
            // The first record has an empty Customer_Id and is expected to be created with two
            // addresses: its inline Address_ one (Columbus) and a child record (Dayton). The
            // second record updates customer 7 and its address 70.
            string output = Push("CustomerBatch", Records("CustomerBatch",
                Record(F("Customer_Id", ""), F("firstname", "Kim"), F("lastname", "Lee"), F("email", "kim@example.com"), F("group_id", "gold"), F("password", "pw"),
                    Address("Address_", "", "Columbus", true), Records("CustomerAddressBatch", Record(Address("", "", "Dayton", true)))),
                Record(F("Customer_Id", "7"), F("firstname", "Eve"), F("lastname", "Stone-Hill"), F("email", "eve@example.com"),
                    Records("CustomerAddressBatch", Record(Address("", "70", "Toledo", true))))));

            Hashtable kim = FindCustomer("kim@example.com");
            // The lowercase code "gold" is expected to resolve to 5, the Gold group.
            Assert.Equal("5", kim["group_id"]);
            // The batch import is expected to store a hash that Helper.ConvertPasswordToHash
            // reproduces, whereas the Customer import test expects the plain text in password.
            Assert.Equal(Helper.ConvertPasswordToHash("pw"), kim["password_hash"]);
            Hashtable[] addresses = Shop.Store.All("customer_address").Where(a => (string)a["customer_id"] == (string)kim["customer_id"]).ToArray();
            // The order is checked too: the inline address is expected ahead of the child one.
            Assert.Equal(new[] { "Columbus", "Dayton" }, addresses.Select(a => a["city"]));
            Assert.All(addresses, a => Assert.Equal("47", a["region_id"]));
            Assert.Equal("Stone-Hill", Shop.Store.Find("customer", "7")["lastname"]);
            Assert.Equal("Toledo", Shop.Store.Find("customer_address", "70")["city"]);
            // One sync_complete row is expected for the whole batch, not one per record.
            Assert.Equal("customer", Assert.Single(Shop.Store.All("sync_complete"))["object_type"]);
            // Customers are expected to be audited before addresses, each in record order.
            Assert.Equal(new[] { "Insert CustomerBatch", "Update CustomerBatch", "Insert CustomerAddressBatch", "Update CustomerAddressBatch" }, Audit(output));
        }

        [Theory]
        [InlineData("Insert", true, "Stone", "insert")]
        [InlineData("Update", false, "Stone-Hill", "update")]
        [InlineData("InsertUpdate", true, "Stone-Hill", "insert/update")]
        public void CustomerBatchFollowsUpdateOperation(string operation, bool created, string lastname, string syncType)
        {
            AddShopData();
            // Record one is new and record two updates customer 7. Insert should therefore create
            // Kim and leave Stone, Update should rename Eve only, and InsertUpdate should do both.
            Push("CustomerBatch", Records("CustomerBatch",
                Record(F("Customer_Id", ""), F("firstname", "Kim"), F("lastname", "Lee"), F("email", "kim@example.com")),
                Record(F("Customer_Id", "7"), F("firstname", "Eve"), F("lastname", "Stone-Hill"), F("email", "eve@example.com"))), operation);

            Assert.Equal(created, FindCustomer("kim@example.com") != null);
            Assert.Equal(lastname, Shop.Store.Find("customer", "7")["lastname"]);
            // update_type is expected to be the lowercase operation, with InsertUpdate written as
            // "insert/update".
            Assert.Equal(syncType, Assert.Single(Shop.Store.All("sync_complete"))["update_type"]);
        }

        // A row without an email, an update the shop refuses, and a good row whose unknown group code
        // is dropped and whose address update the shop refuses.
        [Theory]
        [InlineData("WriteError", true, "Error CustomerBatch,Update CustomerBatch,Error CustomerBatch,Insert CustomerBatch,Error CustomerAddressBatch")]
        [InlineData("Quaranteen", true, "Error CustomerBatch,Error CustomerBatch,Insert CustomerBatch,Error CustomerAddressBatch")]
        [InlineData("HaltTransform", false, "Error CustomerBatch")]
        public void CustomerBatchReportsRejectedRows(string errorAction, bool created, string audit)
        {
            AddShopData();
            // Kim's group_id lists Silver, which AddShopData does not define, then Gold; when Kim
            // is created, 5, the Gold id, is expected.
            string output = Push("CustomerBatch", Records("CustomerBatch",
                Record(F("Customer_Id", ""), F("firstname", "Dan"), F("lastname", "Gray")),
                Record(F("Customer_Id", "99"), F("firstname", "Nobody")),
                Record(F("Customer_Id", ""), F("firstname", "Kim"), F("lastname", "Lee"), F("email", "kim@example.com"), F("group_id", "Silver, Gold"),
                    Records("CustomerAddressBatch", Record(Address("", "99", "Dayton", true))))), "InsertUpdate", errorAction);

            // Dan is the first row, so this message is expected under every error action,
            // HaltTransform included.
            Assert.Contains("Error CustomerBatch: Required fields (firstname, lastname, email) not set.", output);
            Assert.Equal(created, output.Contains("Error CustomerBatch: Customer not exists."));
            Assert.Equal(created, output.Contains("Error CustomerAddressBatch: Address not exists."));
            // Under HaltTransform Kim is not found, so the empty Hashtable yields a null group_id.
            Assert.Equal(created ? "5" : null, (string)(FindCustomer("kim@example.com") ?? new Hashtable())["group_id"]);
            // Quaranteen expects WriteError's lines without the Update CustomerBatch that
            // WriteError prints before the refusal for customer 99.
            Assert.Equal(audit.Split(','), Audit(output));
            Assert.Equal(created ? 1 : 0, Shop.Store.All("sync_complete").Count);
        }

        [Fact]
        public void CustomerImport()
        {
            AddShopData();
            // Customer 7 starts with 5.0 credit. The update's 12.5 is expected to replace it
            // rather than add to it, which would give 17.5.
            Add("customer_credit", "customer_id", "7", "value", 5.0);
            // Kim's Customer_Id has no value, so she is created. Customer 7 gets one
            // CustomerSublogin and two ObviNoCustomerSublogin rows, the second with Id "0". Skip
            // is the error action.
            string output = Push("Customer", Records("Customer",
                Record(F("Customer_Id"), F("FirstName", "Kim"), F("LastName", "Lee"), F("Email", "kim@example.com"), F("Group_Id", "Gold"), F("Password", "pw"),
                    F("CustomerCredit", "40"), Address("Address_", null, "Columbus"), Records("CustomerAddress", Record(Address("", null, "Dayton")))),
                Record(F("Customer_Id", "7"), F("LastName", "Stone-Hill"), F("CustomerCredit", "12.5"), Address("Address_", "70", "Toledo"),
                    Records("CustomerSublogin", Record(F("Id"), F("EntityId", "7"), F("Email", "sub@example.com"))),
                    Records("ObviNoCustomerSublogin", Record(F("Id"), F("CustomerId", "7"), F("Email", "obv@example.com")), Record(F("Id", "0"), F("CustomerId", "7"), F("Email", "obv0@example.com"))))), "InsertUpdate", "Skip");

            Hashtable kim = FindCustomer("kim@example.com");
            string kimId = (string)kim["customer_id"];
            Assert.Equal("5", kim["group_id"]);
            Assert.Equal("pw", kim["password"]);
            // Credit is compared as a double, so the text "40" is expected to be stored as 40.0.
            Assert.Equal(40.0, Shop.Store.Find("customer_credit", kimId)["value"]);
            Hashtable[] addresses = Shop.Store.All("customer_address").Where(a => (string)a["customer_id"] == kimId).ToArray();
            Assert.Equal(new[] { "Columbus", "Dayton" }, addresses.Select(a => a["city"]));
            Assert.All(addresses, a => Assert.Equal("47", a["region_id"]));
            // The inline Address_ address, Columbus, is expected first and is the one marked as
            // default billing.
            Assert.Equal(true, addresses[0]["is_default_billing"]);
            Assert.Equal("Stone-Hill", Shop.Store.Find("customer", "7")["lastname"]);
            Assert.Equal(12.5, Shop.Store.Find("customer_credit", "7")["value"]);
            Assert.Equal("Toledo", Shop.Store.Find("customer_address", "70")["city"]);
            Assert.Equal("7", Assert.Single(Shop.Store.All("sublogin"))["entity_id"]);
            // An Id of "0" is expected to create a row just as an Id with no value does.
            Assert.Equal(new[] { "obv@example.com", "obv0@example.com" }, Shop.Store.All("obvino_sublogin").Select(s => s["email"]));
            // Kim and her child address are expected to be audited before customer 7's update and
            // its sublogins.
            Assert.Equal(new[] { "Insert Customer", "Insert CustomerAddress", "Update Customer", "Insert CustomerSublogin", "Insert ObviNoCustomerSublogin", "Insert ObviNoCustomerSublogin" }, Audit(output));
        }

        // The shop goes away before a batch is sent: each multicall reports it instead of resending
        // its chunk for ever, and ending the session the client still holds does not throw, so its
        // finalizer cannot end the process.
        [Fact]
        public void MultiCallFailureReachesTheCaller()
        {
            Client client = new Client(Shop.Url, User, Key);
            // The shop is stopped only after the client is constructed, so construction itself
            // does not meet the stopped shop.
            Shop.Stop();
            Func<object>[] sends =
            {
                () => client.CustomerMultiCall(new[] { new CustomerCall("", client.CreateCustomerMultiCall(new XmlRpcStruct()), 0) }, 100),
                () => client.CustomerAddressMultiCall(new[] { new CustomerAddressCall("", client.CreateCustomerAddressMultiCall(new XmlRpcStruct()), 0, 0) }, 100)
            };
            foreach (Func<object> send in sends)
            {
                // Each send runs on a pool thread, so a call that never returns fails the test
                // after 30 seconds instead of hanging it. Record.Exception returns the thrown
                // exception, or null if none is thrown.
                Task<Exception> sent = Task.Run(() => Xunit.Record.Exception(send));
                Assert.True(sent.Wait(TimeSpan.FromSeconds(30)), "The chunk is resent for ever.");
                // A null result would mean the call returned normally although the shop was
                // stopped.
                Assert.NotNull(sent.Result);
            }
            client.Dispose();
        }

        [Theory]
        [InlineData("Insert", true, "Stone", "Unable to Insert customer with Customer_Id field set.")]
        [InlineData("Update", false, "Stone-Hill", "Customer_Id must be mapped to a valid value for Update mode.")]
        [InlineData("InsertUpdate", true, "Stone-Hill", null)]
        public void CustomerFollowsUpdateOperation(string operation, bool created, string lastname, string error)
        {
            AddShopData();
            // Skip lets the import go past the refused record, so the other record's effect can
            // still be checked.
            string output = Push("Customer", Records("Customer",
                Record(F("Customer_Id"), F("FirstName", "Kim"), F("LastName", "Lee"), F("Email", "kim@example.com")),
                Record(F("Customer_Id", "7"), F("LastName", "Stone-Hill"))), operation, "Skip");

            Assert.Equal(created, FindCustomer("kim@example.com") != null);
            Assert.Equal(lastname, Shop.Store.Find("customer", "7")["lastname"]);
            // With a null error the expected text ends in "- ", and the test expects that text to
            // be absent; with an error the full line must appear.
            Assert.Equal(error != null, output.Contains("Error Customer: Error processing Customer record.  The entry will be discarded. - " + error));
        }

        // A row without an email, a customer whose inline address lacks its city (created, then failed), a good row.
        [Theory]
        [InlineData("Skip", "Error Customer,Insert Customer,Error Customer,Insert Customer")]
        [InlineData("AuditRetry", "Error Customer,Update Customer,Insert Customer,Error Customer,Insert Customer,Insert Customer")]
        [InlineData("Abort", "Error Customer")]
        public void CustomerReportsRejectedRows(string errorAction, string audit)
        {
            AddShopData();
            // Kim's address has a null city, so Address_City is sent with no value.
            string output = Push("Customer", Records("Customer",
                Record(F("Customer_Id"), F("FirstName", "Dan"), F("LastName", "Gray"), Address("Address_", null, "Columbus")),
                Record(F("Customer_Id"), F("FirstName", "Kim"), F("LastName", "Lee"), F("Email", "kim@example.com"), Address("Address_", null, null)),
                Record(F("Customer_Id"), F("FirstName", "Lou"), F("LastName", "Park"), F("Email", "lou@example.com"), Address("Address_", null, "Dayton"))), "InsertUpdate", errorAction);

            // AuditRetry expects six lines against Skip's four: an Update Customer after Dan's
            // error and one more Insert Customer at the end.
            Assert.Equal(audit.Split(','), Audit(output));
            // Abort stops after Dan's error, so neither Kim nor Lou exists. Under the other
            // actions both exist, Kim included although her address failed.
            Assert.Equal(errorAction != "Abort", FindCustomer("kim@example.com") != null && FindCustomer("lou@example.com") != null);
            Assert.Equal(errorAction == "Skip" || errorAction == "AuditRetry", output.Contains("Required fields not set for inline Customer Address: City"));
        }

        [Fact]
        public void PushMetadata()
        {
            // The extra codes are expected in the field lists: taxvat among the CustomerBatch
            // fields, and company both as Address_company there and in CustomerAddressBatch.
            Add("customer_attribute", "code", "taxvat");
            Add("customer_address_attribute", "code", "company");

            string output = Run("meta", "push");

            Assert.Contains("  ObviNoCustomerSublogin: Id, EntityId, CustomerId,", output);
            // The Customer Batch import type is expected to be listed under the number 9.
            Assert.Contains("9 (Customer Batch)", output);
            Assert.Contains("  CustomerBatch: password, taxvat, Customer_Id, Address_company, Address_Customer_Address_Id,", output);
            Assert.Contains("  CustomerAddressBatch: company, Customer_Address_Id,", output);
        }

        [Fact]
        public void PushMetaExtenderDescribesFieldsAndHasBitmap()
        {
            // A refused login keeps no settings, so the corrected ones fetch the metadata.
            PushMetaExtender meta = new PushMetaExtender();
            // Assigning ConnectorSettings is expected to throw when the password is wrong.
            Assert.ThrowsAny<Exception>(() => meta.ConnectorSettings = new SystemConnectorDTO("Magento") { ConnectionString = Shop.Url, UserId = User, Password = "wrong" });
            meta.ConnectorSettings = new SystemConnectorDTO("Magento") { ConnectionString = Shop.Url, UserId = User, Password = Key };
            // "2" is also the key of MetaDataDocument read below.
            meta.ImportType = "2";

            // The FirstName field is expected to carry the spaced description "First Name".
            Assert.Equal("First Name", meta.MetaDataDocument["2"][0].Fields.Single(field => field.Id == "FirstName").Description);
            using (System.Drawing.Bitmap bitmap = meta.ConnectorBitmap)
            {
                Assert.True(bitmap.Width > 0);
            }
        }
    }
}

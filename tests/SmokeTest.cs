using Xunit;
namespace ObviNo.Connectors45.Magento.Tests
{
    public class SmokeTest : StandInTest
    {
        [Fact]
        public void CustomerExport()
        {
            Add("customer", "customer_id", "1", "email", "ann@example.com", "firstname", "Ann", "lastname", "Smith", "store_id", "1");
            string output = Run("pull", "Customer", "test");
            Assert.Contains("email=ann@example.com", output);
        }
    }
}

// Stand-in for the host's API (Realisable.*): the connection settings of a system connector.
namespace Realisable.Utils.DTO
{
    /// <summary>
    /// The host keeps ConnectionString encrypted; this stand-in keeps it as given (the Magento URL).
    /// </summary>
    public class SystemConnectorDTO
    {
        public SystemConnectorDTO(string systemId)
        {
            SystemId = systemId;
        }

        public string SystemId { get; private set; }

        public string ConnectionString { get; set; }

        public string UserId { get; set; }

        public string Password { get; set; }
    }
}

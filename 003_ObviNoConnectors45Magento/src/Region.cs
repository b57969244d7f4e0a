/*
 * Lists the regions of one country over Magento's XML-RPC API. List generates a proxy for apiUrl,
 * defers a directory_region.list call with the country code as its only argument, and hands the
 * delegate and proxy to Helper.Process; each returned struct becomes one Region with code, name
 * and region_id as strings.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One region of a country, as directory_region.list returns it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Region
    {
        #region Private Fields
        private const string _directory_region_list = "directory_region.list";
        #endregion

        public string code { get; set; }
        public string name { get; set; }
        public string region_id { get; set; }

        #region Public Methods
        public static MagentoXmlRpcResponse<Region[]> List(string apiUrl, string sessionId, string countryCode)
        {
            IRegion proxy = (IRegion)XmlRpcProxyGen.Create(typeof(IRegion));
            proxy.Url = apiUrl;

            Func<Region[]> response = () =>
            {
                // The country code is passed through as given, with no check on its format.
                return proxy.List(sessionId, _directory_region_list, new object[] { countryCode });
            };

            return Helper.Process<Region[]>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IRegion : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            Region[] List(string sessionId, string method, object[] args);
        }
        #endregion
    }
}

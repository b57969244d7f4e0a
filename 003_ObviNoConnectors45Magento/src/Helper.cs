/*
 * Static helpers for an XML-RPC store API. Process runs a proxy call and captures the raw request
 * and response text. HandleResponse then logs that capture and either rethrows the stored error or
 * returns the data. Other methods build XML-RPC filter structs for list calls, read XML-RPC
 * member/name/value nodes into dictionaries, parse a Records/Record batch reply into
 * ItemBatchRecord objects, and use reflection to map property names and read property values as
 * text. The methods share no state, and the XML readers look up children by relative path,
 * returning null or empty results when a path is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    public class Helper
    {
        /// <summary>
        ///     Sets the callbacks for a call and returns the returned data object.
        /// </summary>
        /// <typeparam name="T"> Type returned by the base call. </typeparam>
        /// <param name="call"> The xml rpc proxy call to be performed. </param>
        /// <param name="iprox"> The proxy. </param>
        /// <returns> An <see cref="MagentoXmlRpcResponse{T}" /> containing the result data and all of the request information. </returns>
        public static MagentoXmlRpcResponse<T> Process<T>(Func<T> call, IXmlRpcProxy iprox)
        {
            // The response object is created first so the event handlers below can fill in Request
            // and Trace while call() runs.
            var response = new MagentoXmlRpcResponse<T>();

            // Both handlers are attached before call() is invoked because the proxy raises these
            // events during the call; Trace receives the raw response body decoded as UTF-8.
            iprox.ResponseEvent += (sender, args) =>
            {
                response.Trace = new StreamReader(args.ResponseStream, Encoding.UTF8).ReadToEnd();
            };
            iprox.RequestEvent += (sender, args) => { response.Request = new StreamReader(args.RequestStream, Encoding.UTF8).ReadToEnd(); };
            // An exception from the call is stored in Error instead of propagating, so the caller
            // still gets the captured request and response text; HandleResponse is where it is
            // rethrown.
            try
            {
                response.Data = call();
            }
            catch (Exception e)
            {
                response.Error = e;
            }


            return response;
        }

        /// <summary>
        /// Second half of the Process/HandleResponse pair: logs the function name, request and
        /// response text, then either returns Data or, when Error is set, writes extra diagnostics
        /// for three XML-RPC exception kinds and rethrows the stored exception.
        /// </summary>
        public static T HandleResponse<T>(MagentoXmlRpcResponse<T> response, string functionCall)
        {
            TraceWriter.Write(string.Format("HandleResponse({0})", functionCall));
            TraceWriter.Write(string.Format("Request: {0}", response.Request));

            if (response.Trace != null)
            {
                // Newlines are stripped so the whole response body lands on one trace line.
                TraceWriter.Write(string.Format("Response: [{0}]", response.Trace.Replace("\n", string.Empty)));
            }

            if (response.Error != null)
            {
                TraceWriter.WriteError(string.Format("Exception occured when making API call - [{0}]", functionCall));

                // At most one of these branches matches; any other exception type gets only the
                // generic line above before being rethrown.
                if (response.Error is XmlRpcIllFormedXmlException)
                {
                    var illFormedException = (XmlRpcIllFormedXmlException) response.Error;
                    TraceWriter.WriteError("Ill-formed XML found.  Please check XML response.");
                    TraceWriter.WriteError("[" + illFormedException.Message + "]");

                    // Only a Trace that is exactly the empty string, a response that arrived with
                    // no body, adds this hint.
                    if (response.Trace == string.Empty)
                    {
                        TraceWriter.WriteError("XML response from Magento is blank!  Please check your Magento configuration and error logs for any issues.");
                    }
                }
                else if (response.Error is XmlRpcTypeMismatchException)
                {
                    var exception = (XmlRpcTypeMismatchException) response.Error;
                    TraceWriter.WriteError("Type mismatch found.  Please check XML response.");
                    TraceWriter.WriteError("[" + exception.Message + "]");
                    TraceWriter.WriteError("If you recently upgraded to Magento 1.9.3, please install extension 'DigitalPianism/BugFixes'.");
                }
                else if (response.Error is XmlRpcServerException)
                {
                    var exception = (XmlRpcServerException) response.Error;
                    TraceWriter.WriteError("[" + exception.Message + "]");

                    // Exact, case-sensitive match on the message text.
                    if (exception.Message == "Internal Server Error")
                    {
                        TraceWriter.WriteError("Internal Server Error - Please check Magento and Apache logs for more details.");
                    }
                }

                // Control never reaches the return below when Error is set.
                throw response.Error;
            }

            return response.Data;
        }

        /// <summary>
        /// Maps each public property of T to its XML-RPC member name. The key is the
        /// XmlRpcMemberAttribute Member when the property carries one, otherwise the property name,
        /// and the value is always the property name. A property Total marked with member
        /// "grand_total" gives the pair grand_total → Total.
        /// </summary>
        public static Dictionary<string, string> GetPropertyDictionary<T>()
        {
            var dict = new Dictionary<string, string>();
            var properties = typeof(T).GetProperties();
            foreach (var property in properties)
            {
                var xmlRpcMemberName = property.Name;
                var propertyName = property.Name;
                // Inherited attributes are included, and the first XmlRpcMemberAttribute found
                // wins.
                var attrs = property.GetCustomAttributes(true);
                foreach (var attr in attrs)
                {
                    var memberAttr = attr as XmlRpcMemberAttribute;
                    if (memberAttr != null)
                    {
                        xmlRpcMemberName = memberAttr.Member;
                        break;
                    }
                }

                // Add throws ArgumentException if two properties resolve to the same member name.
                dict.Add(xmlRpcMemberName, propertyName);
            }

            // The pairs are sorted by key with the default string comparer and rebuilt into a new
            // dictionary from that sorted sequence.
            return dict.OrderBy(k => k.Key).ToDictionary(k => k.Key, k => k.Value);
        }

        /// <summary>
        /// Plain public property names of T, sorted, without regard to XmlRpcMemberAttribute.
        /// </summary>
        public static List<string> GetProperties<T>()
        {
            return typeof(T).GetProperties().OrderBy(prop => prop.Name).Select(prop => prop.Name).ToList();
        }

        /// <summary>
        /// Uses the same name resolution as GetPropertyDictionary but returns only the member names
        /// as a sorted list; duplicate names are kept rather than rejected.
        /// </summary>
        public static List<string> GetPropertiesNew<T>()
        {
            var propertiesList = new List<string>();
            var properties = typeof(T).GetProperties();

            foreach (var property in properties)
            {
                var xmlRpcMemberName = property.Name;
                var attrs = property.GetCustomAttributes(true);
                foreach (var attr in attrs)
                {
                    var memberAttr = attr as XmlRpcMemberAttribute;
                    if (memberAttr != null)
                    {
                        xmlRpcMemberName = memberAttr.Member;
                        break;
                    }
                }

                propertiesList.Add(xmlRpcMemberName);
            }

            propertiesList.Sort();

            return propertiesList;
        }

        /// <summary>
        /// Reads a public property by exact name through reflection and renders it as text. A
        /// missing property or null value gives an empty string, a string is returned as is, a
        /// string array becomes a bracketed comma list ({"a","b"} gives "[a, b]"), and anything
        /// else goes through ToString.
        /// </summary>
        public static string GetValue(object obj, string attribute)
        {
            var val = string.Empty;
            var prop = obj.GetType().GetProperty(attribute);

            if (prop != null)
            {
                var targetValue = prop.GetValue(obj, null);
                if (targetValue != null)
                {
                    // The type is matched by its short Name, so this compares "String[]" and
                    // "String" rather than full type names.
                    if (prop.PropertyType.Name == "String[]")
                    {
                        var targetStringArray = (string[]) targetValue;

                        if (targetStringArray != null)
                        {
                            val = "[" + string.Join(", ", targetStringArray) + "]";
                        }
                    }
                    else if (prop.PropertyType.Name == "String")
                    {
                        val = (string) targetValue;
                    }
                    else
                    {
                        val = targetValue.ToString();
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// Returns the MD5 digest of the UTF-8 bytes of password as 32 lowercase hex characters;
        /// each of the 16 digest bytes becomes two digits through the x2 format, so byte 10 becomes
        /// "0a".
        /// </summary>
        public static string ConvertPasswordToHash(string password)
        {
            var returnVal = string.Empty;

            using (var md5 = MD5.Create())
            {
                var data = md5.ComputeHash(Encoding.UTF8.GetBytes(password));

                var hash = new StringBuilder();
                for (var i = 0; i < data.Length; i++)
                {
                    hash.Append(data[i].ToString("x2"));
                }

                returnVal = hash.ToString();
            }

            return returnVal;
        }

        /// <summary>
        /// Builds the filter struct for an order list call, where each key is a field name and each
        /// value is a nested struct of operator → operand. For statuses {"pending","processing"},
        /// store "1", increment "100000050" and limit 50, the result is status {in: [...]},
        /// store_id {eq: "1"}, increment_id {gteq: "100000050"}.
        /// </summary>
        public static XmlRpcStruct BuildOrderXmlRpcStruct(IEnumerable<string> requestedStatuses, string store_id, string order_increment_id, int limit)
        {
            var returnVal = new XmlRpcStruct();

            //if we are only returning one record (probably a test/reimport), do not use filters as we are looking for a specific record (i.e. we don't want the status to limit the search to 'pending orders only')
            if ((limit == 1) && (order_increment_id != string.Empty))
            {
                var increment = new XmlRpcStruct();
                increment.Add("eq", order_increment_id);
                returnVal.Add("increment_id", increment);
                return returnVal;
            }

            var status = new XmlRpcStruct();

            // No statuses defaults to an eq filter on pending, one status uses eq, and two or more
            // pass the whole sequence to an in filter.
            if (requestedStatuses.Count() == 0)
            {
                status.Add("eq", "pending");
            }
            else if (requestedStatuses.Count() == 1)
            {
                status.Add("eq", requestedStatuses.First());
            }
            else
            {
                status.Add("in", requestedStatuses);
            }

            returnVal.Add("status", status);

            // An empty string skips the filter; the store filter uses eq while the increment
            // filter below uses gteq, so orders from that number onward match.
            if (store_id != string.Empty)
            {
                var store = new XmlRpcStruct();
                store.Add("eq", store_id);
                returnVal.Add("store_id", store);
            }

            //For orders, the IncrementId is an Order Number
            if (order_increment_id != string.Empty)
            {
                var increment = new XmlRpcStruct();
                increment.Add("gteq", order_increment_id);
                returnVal.Add("increment_id", increment);
            }

            return returnVal;
        }

        /// <summary>
        /// Applies the same store and increment filters as the order builder without any status
        /// filter; with both arguments empty it returns an empty struct.
        /// </summary>
        public static XmlRpcStruct BuildXmlRpcStruct(string storeId, string incrementId)
        {
            var returnVal = new XmlRpcStruct();

            if (storeId != string.Empty)
            {
                var store = new XmlRpcStruct();
                store.Add("eq", storeId);
                returnVal.Add("store_id", store);
            }

            if (incrementId != string.Empty)
            {
                var increment = new XmlRpcStruct();
                increment.Add("gteq", incrementId);
                returnVal.Add("increment_id", increment);
            }

            return returnVal;
        }

        /// <summary>
        /// Parses a batch reply of Records/Record elements, each holding Sku and optional Error,
        /// Warning, New and Id children, into ItemBatchRecord objects in document order.
        /// XElement.Parse throws on text that is not well-formed XML.
        /// </summary>
        public static List<ItemBatchRecord> ParseRecordListFromResponse(string response)
        {
            TraceWriter.Write("ParseRecordListFromResponse()");
            TraceWriter.Write(string.Format("Response: [{0}]", response));

            var list = new List<ItemBatchRecord>();
            var root = XElement.Parse(response);

            TraceWriter.Write("Parsed to XElement.");

            // The path is relative to the root element, so Records must be a direct child of the
            // document's root.
            var records = root.XPathSelectElements("Records/Record");

            if (records != null)
            {
                TraceWriter.Write(@"Begin XElement <Record> iteration.");

                foreach (var record in records)
                {
                    var skuElement = record.XPathSelectElement("Sku");

                    // A Record without a Sku element is skipped entirely, whatever else it holds.
                    if (skuElement != null)
                    {
                        var ibr = new ItemBatchRecord { sku = skuElement.Value };

                        var errorElement = record.XPathSelectElement("Error");

                        if (errorElement != null)
                        {
                            ibr.error = errorElement.Value;
                        }

                        var warningElement = record.XPathSelectElement("Warning");

                        if (warningElement != null)
                        {
                            ibr.warning = warningElement.Value;
                        }

                        var newElement = record.XPathSelectElement("New");

                        if (newElement != null)
                        {
                            // Only the exact text "1" marks the record as new; "true" or "0" give
                            // false.
                            ibr.isNew = (newElement.Value == "1");
                        }

                        var idElement = record.XPathSelectElement("Id");

                        if (idElement != null)
                        {
                            ibr.id = idElement.Value;
                        }

                        list.Add(ibr);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Reads a member whose value is an XML-RPC array of structs and turns each array element
        /// into a dictionary. It passes root "struct" because the selected nodes are already the
        /// value elements, and first letters of keys are uppercased by default.
        /// </summary>
        public static List<Dictionary<string, object>> ParseMemberChildStructArrayToDictionaryList(XmlNode memberNode)
        {
            var dictionaryList = new List<Dictionary<string, object>>();

            var valueNodes = memberNode.SelectNodes("value/array/data/value");

            foreach (XmlNode valueNode in valueNodes)
            {
                dictionaryList.Add(ParseMemberChildStructToDictionary(valueNode, "struct"));
            }

            return dictionaryList;
        }

        /// <summary>
        /// Converts the member elements under root into a dictionary keyed by member name. A string
        /// value gives its text, a nested struct gives a Dictionary&lt;string, string&gt; of that
        /// struct's string members, and any other value (int, nil, array, or bare text with no
        /// string element) gives an empty string. With uppercase on,
        /// &lt;name&gt;firstname&lt;/name&gt;&lt;value&gt;&lt;string&gt;Ann&lt;/string&gt;&lt;/value&gt;
        /// becomes Firstname → Ann. A missing root gives an empty dictionary, and a repeated name
        /// throws ArgumentException.
        /// </summary>
        public static Dictionary<string, object> ParseMemberChildStructToDictionary(XmlNode memberNode, string root = "value/struct", bool uppercase = true)
        {
            var dictionary = new Dictionary<string, object>();

            var xmlNodeList = GetChildNodesOrNull(memberNode, root);

            if (xmlNodeList != null)
            {
                foreach (XmlNode attributeNode in xmlNodeList)
                {
                    // Children that are not member elements are skipped.
                    if (attributeNode.Name == "member")
                    {
                        var nameNode = attributeNode.SelectSingleNode("name");
                        var valueNode = attributeNode.SelectSingleNode("value");

                        if ((nameNode != null) && (valueNode != null))
                        {
                            {
                                // Each case sits in its own block and ends with continue, so the
                                // first matching value type decides the entry and the fallback
                                // below runs only when neither matched.
                                var stringNode = valueNode.SelectSingleNode("string");
                                if (stringNode != null)
                                {
                                    var key = nameNode.InnerText;
                                    if (uppercase) key = UppercaseFirst(key);
                                    dictionary.Add(key, stringNode.InnerText);
                                    continue;
                                }
                            }

                            {
                                var structNode = valueNode.SelectSingleNode("struct");
                                if (structNode != null)
                                {
                                    var dict = new Dictionary<string, string>();

                                    var structAttributes = structNode.ChildNodes;

                                    foreach (XmlNode structAttributeNode in structAttributes)
                                    {
                                        if (structAttributeNode.Name == "member")
                                        {
                                            ParseMemberNodeAndAddToDictionary(structAttributeNode, dict);
                                        }
                                    }

                                    // The struct entry keeps its name unchanged; uppercase is not
                                    // applied here.
                                    dictionary.Add(nameNode.InnerText, dict);
                                    continue;
                                }
                            }

                            dictionary.Add(uppercase ? UppercaseFirst(nameNode.InnerText) : nameNode.InnerText, "");
                        }
                    }
                }
            }

            return dictionary;
        }

        // Magento 1.9 added new field (ExtensionOrderAttributes) to sales_order_list API response, which requires special parsing for Order created by other magento stores
        public static Dictionary<string, string> ParseCustomOrderAttributes(XmlNode customNode)
        {
            // Builds key → value pairs from an array of two-member structs. A struct whose first
            // member's value is <string>color</string> and whose second is <string>red</string>
            // gives color → red; elements with any other member count are ignored.
            var dictionary = new Dictionary<string, string>();

            var xmlNodes = GetChildNodesOrNull(customNode, "value/array/data");

            if (xmlNodes != null)
            {
                foreach (XmlNode xmlNode in xmlNodes)
                {
                    var xmlNodeKey = string.Empty;
                    var xmlNodeValue = string.Empty;

                    var structNodes = xmlNode.SelectNodes("struct/member");
                    if (structNodes.Count == 2)
                    {
                        // key member node
                        var keyMemberNode = structNodes[0]; //struct > member
                        // value member node
                        var valueMemberNode = structNodes[1]; //struct > member

                        // ChildNodes[1] is taken as the member's value element, so this relies on
                        // name and value being the member's only children with no node between
                        // them.
                        xmlNodeKey = keyMemberNode.ChildNodes[1].FirstChild.InnerText;
                        var valueNode = valueMemberNode.ChildNodes[1];
                        if (valueNode.Name == "value")
                        {
                            // A nil value drops the pair entirely, whereas a value of any other
                            // type is stored as an empty string.
                            if (valueNode.FirstChild.Name == "nil")
                            {
                                continue;
                            }
                            else if (valueNode.FirstChild.Name == "string")
                            {
                                // An empty <string/> has no child text node, so the value stays
                                // empty.
                                if (valueNode.FirstChild.FirstChild != null)
                                {
                                    xmlNodeValue = valueNode.FirstChild.FirstChild.InnerText;
                                }
                            }
                        }

                        // A repeated key throws ArgumentException.
                        dictionary.Add(xmlNodeKey, xmlNodeValue);
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Only members whose value is a string element are added; other value types are skipped,
        /// and a repeated name throws ArgumentException.
        /// </summary>
        public static void ParseMemberNodeAndAddToDictionary(XmlNode xmlNode, Dictionary<string, string> dictionary)
        {
            if (xmlNode.Name == "member")
            {
                //member has two nodes - name, which is the external-facing name of the column (i.e. 'BillingFirstName'
                //and 'value', whose first child is the string content that we are looking for.
                var nameNode = xmlNode.SelectSingleNode("name");
                var valueNode = xmlNode.SelectSingleNode("value/string");

                if ((nameNode != null) && (valueNode != null))
                {
                    dictionary.Add(nameNode.InnerText, valueNode.InnerText);
                }
            }
        }

        /// <summary>
        /// SelectSingleNode finds only the first struct in the array, so the returned nodes are
        /// that struct's children, not one node per array item.
        /// </summary>
        public static XmlNodeList GetStructArrayItemsFromMemberNode(XmlNode xmlNode)
        {
            return GetChildNodesOrNull(xmlNode, "value/array/data/value/struct");
        }

        /// <summary>
        /// The path is relative, so xmlNode must directly contain methodResponse, as the
        /// XmlDocument itself does; returns the top-level struct's children, or null when that
        /// shape is absent.
        /// </summary>
        public static XmlNodeList GetMemberNodesFromResponse(XmlNode xmlNode)
        {
            return GetChildNodesOrNull(xmlNode, "methodResponse/params/param/value/struct");
        }

        /// <summary>
        /// Gives null rather than an empty list when xpath matches nothing, and callers test for
        /// null before iterating.
        /// </summary>
        private static XmlNodeList GetChildNodesOrNull(XmlNode xmlNode, string xpath)
        {
            var node = xmlNode.SelectSingleNode(xpath);
            if (node != null)
            {
                return node.ChildNodes;
            }

            return null;
        }

        /// <summary>
        ///     Separates words in a combined string.  When provided with "SecondItemReturned", a string "Second Item Returned" is returned.
        /// </summary>
        /// <param name="text"> A string of combined words. </param>
        /// <returns> A string with combined words separated by spaces. </returns>
        public static string WordifyString(string text)
        {
            var sb = new StringBuilder();
            var lastChar = '\0';

            foreach (char c in text)
            {
                // A space goes in only at a lower-to-upper boundary, so runs of capitals stay
                // together: "getXMLData" becomes "get XMLData". The initial '\0' is not lowercase,
                // so no space is ever added before the first character.
                if (char.IsLower(lastChar) && char.IsUpper(c))
                {
                    sb.Append(' ');
                }

                sb.Append(c);
                lastChar = c;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Null or empty input yields an empty string; otherwise only the first character changes,
        /// via the current culture's ToUpper, so "firstname" becomes "Firstname".
        /// </summary>
        private static string UppercaseFirst(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            var innerchars = s.ToCharArray();
            innerchars[0] = char.ToUpper(innerchars[0]);
            return new string(innerchars);
        }
    }
}

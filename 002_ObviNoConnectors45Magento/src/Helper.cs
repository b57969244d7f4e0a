/*
 * Static utilities for talking to an XML-RPC service and reshaping its data. Process wraps a proxy
 * call so that the raw request, the raw response and any exception end up in one response object.
 * HandleResponse then logs that object and either returns the data or rethrows the error, so the
 * two are meant to be called in that order. Reflection helpers map a type's properties to their
 * XML-RPC member names. Filter builders assemble the nested structs used to query orders. The
 * parsing methods turn XML-RPC or record-list XML into dictionaries and ItemBatchRecord lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using CookComputing.XmlRpc;
using Realisable.Data.Transform;
using Realisable.Log;
using System.Reflection;

namespace ObviNo.Connectors45.Magento
{
    public class Helper
    {
        #region XmlRpc_Calls
        // xml-rpc proxy functions have 3 states: void, valid results and exceptions.
        // this method simplifies handling these states.
        public static MagentoXmlRpcResponse<T> Process<T>(Func<T> call, IXmlRpcProxy iprox)
        {
            // The handlers are attached before call() runs so that the request and response
            // streams are captured while the call is in flight. The try block turns any thrown
            // exception into Error, so this method itself does not throw for a failed call and the
            // caller must inspect the result, normally through HandleResponse.
            MagentoXmlRpcResponse<T> response = new MagentoXmlRpcResponse<T>();

            // trace request and response
            iprox.ResponseEvent += new XmlRpcResponseEventHandler(
                delegate (Object sender, XmlRpcResponseEventArgs args)
                {
                    // Trace stays null unless this handler runs, which is why HandleResponse
                    // checks it for null before logging it.
                    response.Trace = new StreamReader(args.ResponseStream, Encoding.UTF8).ReadToEnd();
                }
            );

            iprox.RequestEvent += new XmlRpcRequestEventHandler(
                delegate (Object sender, XmlRpcRequestEventArgs args)
                {
                    response.Request = new StreamReader(args.RequestStream, Encoding.UTF8).ReadToEnd();
                }
            );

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
        /// Always traces the function name and the raw request, then the response with newlines
        /// stripped when one was captured. When Error is set it logs a hint chosen by exception
        /// type and rethrows that same stored exception object, so callers can still catch by the
        /// proxy's exception type; otherwise it returns Data.
        /// </summary>
        public static T HandleResponse<T>(MagentoXmlRpcResponse<T> response, string functionCall)
        {
            TraceWriter.Write(string.Format("HandleResponse({0})", functionCall));
            TraceWriter.Write(string.Format("Request: {0}", response.Request));

            if (response.Trace != null)
            {
                TraceWriter.Write(string.Format("Response: [{0}]", response.Trace.Replace("\n", string.Empty)));
            }

            if (response.Error != null)
            {
                TraceWriter.WriteError(string.Format("Exception occured when making API call - [{0}]", functionCall));

                if (response.Error is XmlRpcIllFormedXmlException)
                {
                    var exception = (XmlRpcIllFormedXmlException)response.Error;
                    TraceWriter.WriteError("Ill-formed XML found.  Please check XML response.");
                    TraceWriter.WriteError(string.Format("[{0}]", exception.Message));
                    // An empty string, as opposed to null, means the response handler ran but the
                    // body was empty, which explains the ill-formed XML error.
                    if (response.Trace == string.Empty)
                        TraceWriter.WriteError("XML response from Magento is blank!  Please check your Magento configuration and error logs for any issues.");
                }
                else if (response.Error is XmlRpcTypeMismatchException)
                {
                    var exception = (XmlRpcTypeMismatchException)response.Error;
                    TraceWriter.WriteError("Type mismatch found.  Please check XML response.");
                    TraceWriter.WriteError(string.Format("[{0}]", exception.Message));
                    TraceWriter.WriteError("If you recently upgraded to Magento 1.9.3, please install extension 'DigitalPianism/BugFixes'.");
                }
                else if (response.Error is XmlRpcServerException)
                {
                    var exception = (XmlRpcServerException)response.Error;
                    TraceWriter.WriteError(string.Format("[{0}]", exception.Message));

                    // This is an exact, case-sensitive comparison against the whole exception
                    // message.
                    if (exception.Message == "Internal Server Error")
                    {
                        TraceWriter.WriteError("Internal Server Error - Please check Magento and Apache logs for more details.");
                    }
                }

                throw response.Error;
            }
            
            return response.Data;
        }

        #endregion

        /// <summary>
        /// Maps each public property of T to its wire name. The key is the Member of the first
        /// XmlRpcMemberAttribute found, or the property name when there is none, and the value is
        /// the property name. If two properties resolve to the same key, Add throws
        /// ArgumentException. IManXmlDocument.AppendFieldValueChildren reads such a dictionary with
        /// keys as output field names and values as property names.
        /// </summary>
        public static Dictionary<string, string> GetPropertyDictionary<T>()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                string name = property.Name;
                string propertyName = property.Name;

                object[] attribs = property.GetCustomAttributes(true);
                foreach (object attr in attribs)
                {
                    XmlRpcMemberAttribute memberAttrib = attr as XmlRpcMemberAttribute;
                    if (memberAttrib != null)
                    {
                        name = memberAttrib.Member;
                        break;
                    }
                }

                dictionary.Add(name, propertyName);
            }

            // The dictionary is rebuilt from the key-sorted sequence, so keys sku, name, price are
            // inserted as name, price, sku.
            dictionary = dictionary.OrderBy(k => k.Key).ToDictionary(k => k.Key, k => k.Value);

            return dictionary;
        }

        public static List<string> GetProperties<T>()
        {
            // Returns plain property names sorted, ignoring XmlRpcMemberAttribute;
            // GetPropertiesNew applies the attribute names instead.
            return typeof(T).GetProperties().OrderBy(prop => prop.Name).Select(prop => prop.Name).ToList();
        }

        /// <summary>
        /// Uses the same wire-name rule as GetPropertyDictionary but collects names into a sorted
        /// list, so duplicate names are kept rather than rejected.
        /// </summary>
        public static List<string> GetPropertiesNew<T>()
        {
            List<string> properties = new List<string>();
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                string name = property.Name;
                object[] attribs = property.GetCustomAttributes(true);
                foreach (object attr in attribs)
                {
                    XmlRpcMemberAttribute memberAttrib = attr as XmlRpcMemberAttribute;
                    if (memberAttrib != null)
                    {
                        name = memberAttrib.Member;
                        break;
                    }
                }

                properties.Add(name);
            }

            properties.Sort();

            return properties;
        }

        /// <summary>
        /// Looks up a public property by exact name. It returns an empty string when the property
        /// is missing or its value is null, formats a string array as "[x, y]" for {"x","y"}, and
        /// uses ToString for every other type.
        /// </summary>
        public static string GetValue(object obj, string attribute)
        {
            string value = string.Empty;
            PropertyInfo prop = obj.GetType().GetProperty(attribute);
            if (prop != null)
            {
                object objValue = prop.GetValue(obj, null);
                if (objValue != null)
                {
                    // The type is matched by its simple name, so only string and string[]
                    // properties get special handling.
                    if (prop.PropertyType.Name == "String[]")
                    {
                        string[] attributeArray = (string[])objValue;
                        if (attributeArray != null)
                        {
                            value = "[" + string.Join(", ", attributeArray) + "]";
                        }
                    }

                    else if (prop.PropertyType.Name == "String")
                    {
                        value = (string)objValue;
                    }

                    else
                    {
                        value = objValue.ToString();
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the password with MD5 and writes each byte as two lowercase
        /// hex digits, so the result is always 32 characters; a byte 0x0A becomes "0a". A null
        /// password makes GetBytes throw ArgumentNullException.
        /// </summary>
        public static string ConvertPasswordToHash(string password)
        {
            string hexString = string.Empty;

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(password);
                var bytes = md5.ComputeHash(data);

                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                }

                hexString = sb.ToString();
            }
            return hexString;
        }

        public static bool IsNumeric(string text)
        {
            // "123" gives true, while "", "-5" and "1.5" give false. A null input passes the first
            // test, and All then throws ArgumentNullException.
            return text != "" && text.All(char.IsDigit);
        }

        /// <summary>
        /// Builds the order list filter. For example, statuses {"processing","complete"}, store
        /// "1", id "100000050" and limit 10 produce status in [processing, complete], store_id eq
        /// "1" and increment_id gteq "100000050". With limit 1 and a non-empty id, only
        /// increment_id eq id is produced, and the statuses and store are ignored.
        /// </summary>
        public static XmlRpcStruct BuildOrderXmlRpcStruct(IEnumerable<string> requestedStatuses, string store_id, string order_increment_id, int limit)
        {
            XmlRpcStruct filterStruct = new XmlRpcStruct();

            if (limit == 1 && order_increment_id != string.Empty)
            {
                XmlRpcStruct orderIncrementStruct = new XmlRpcStruct();
                orderIncrementStruct.Add("eq", order_increment_id);
                filterStruct.Add("increment_id", orderIncrementStruct);

                return filterStruct;
            }

            XmlRpcStruct statusStruct = new XmlRpcStruct();
            // With no statuses requested the filter defaults to "pending"; one status uses eq and
            // several use in. Count() enumerates the sequence each time it is called.
            if (requestedStatuses.Count() == 0)
            {
                statusStruct.Add("eq", "pending");
            }
            else if (requestedStatuses.Count() == 1)
            {
                statusStruct.Add("eq", requestedStatuses.First());
            }
            else
            {
                statusStruct.Add("in", requestedStatuses);
            }
            filterStruct.Add("status", statusStruct);


            if (store_id != string.Empty)
            {
                XmlRpcStruct storeStruct = new XmlRpcStruct();
                storeStruct.Add("eq", store_id);
                filterStruct.Add("store_id", storeStruct);
            }

            if (order_increment_id != string.Empty)
            {
                XmlRpcStruct orderIncrementStruct = new XmlRpcStruct();
                orderIncrementStruct.Add("gteq", order_increment_id);
                filterStruct.Add("increment_id", orderIncrementStruct);
            }

            return filterStruct;
        }

        /// <summary>
        /// Same store_id eq and increment_id gteq filters as the order builder, but without any
        /// status filter; passing two empty strings yields an empty struct.
        /// </summary>
        public static XmlRpcStruct BuildXmlRpcStruct(string storeId, string incrementId)
        {
            XmlRpcStruct filterStruct = new XmlRpcStruct();

            if (storeId != string.Empty)
            {
                XmlRpcStruct storeStruct = new XmlRpcStruct();
                storeStruct.Add("eq", storeId);
                filterStruct.Add("store_id", storeStruct);
            }

            if (incrementId != string.Empty)
            {
                XmlRpcStruct orderIncrementStruct = new XmlRpcStruct();
                orderIncrementStruct.Add("gteq", incrementId);
                filterStruct.Add("increment_id", orderIncrementStruct);
            }

            return filterStruct;
        }


        /// <summary>
        /// Expects a root element whose Records/Record children each hold a Sku and, optionally,
        /// Error, Warning, New and Id. Records without Sku are skipped. New equal to "1" sets isNew
        /// to true, any other text sets false, and an absent New leaves the default. XElement.Parse
        /// throws XmlException on malformed input.
        /// </summary>
        public static List<ItemBatchRecord> ParseRecordListFromResponse(string response)
        {
            TraceWriter.Write("ParseRecordListFromResponse()");
            TraceWriter.Write(string.Format("Response: [{0}]", response));

            List<ItemBatchRecord> resultList = new List<ItemBatchRecord>();

            XElement responseNode = XElement.Parse(response);
            TraceWriter.Write("Parsed to XElement.");

            var recordNodes = responseNode.XPathSelectElements("Records/Record");
            if (recordNodes != null)
            {
                TraceWriter.Write("Begin XElement <Record> iteration.");
                foreach (XElement recordNode in recordNodes)
                {
                    var skuNode = recordNode.XPathSelectElement("Sku");
                    if (skuNode != null)
                    {
                        var rec = new ItemBatchRecord();
                        rec.sku = skuNode.Value;

                        var errorNode = recordNode.XPathSelectElement("Error");
                        if (errorNode != null)
                        {
                            rec.error = errorNode.Value;
                        }

                        var warningNode = recordNode.XPathSelectElement("Warning");
                        if (warningNode != null)
                        {
                            rec.warning = warningNode.Value;
                        }

                        var isNewNode = recordNode.XPathSelectElement("New");
                        if (isNewNode != null)
                        {
                            rec.isNew = isNewNode.Value == "1" ? true : false;
                        }

                        var idNode = recordNode.XPathSelectElement("Id");
                        if (idNode != null)
                        {
                            rec.id = idNode.Value;
                        }
                    
                        resultList.Add(rec);
                    }
                }
            }

            return resultList;
        }


        /// <summary>
        /// Each data/value entry of the member's array is parsed with root "struct", so that path
        /// is resolved relative to the value node and each array item yields one dictionary.
        /// </summary>
        public static List<Dictionary<string, object>> ParseMemberChildStructArrayToDictionaryList(XmlNode memberNode)
        {
            List<Dictionary<string, object>> listOfDictionaries = new List<Dictionary<string, object>>();

            var dataValueNodes = memberNode.SelectNodes("value/array/data/value");
            foreach (XmlNode dataValueNode in dataValueNodes)
            {
                listOfDictionaries.Add(ParseMemberChildStructToDictionary(dataValueNode, "struct"));
            }

            return listOfDictionaries;
        }

        /// <summary>
        /// Walks the member children of the struct at root. A string value becomes a string, a
        /// nested struct becomes a Dictionary&lt;string,string&gt; of its string members, and any
        /// other value type becomes an empty string. With uppercase set, "increment_id" is stored
        /// as "Increment_id". A missing root yields an empty dictionary, and a repeated key throws
        /// ArgumentException.
        /// </summary>
        public static Dictionary<string, object> ParseMemberChildStructToDictionary(XmlNode memberNode, string root = "value/struct", bool uppercase = true)
        {
            Dictionary<string, object> responseDictionary = new Dictionary<string, object>();

            var childMemberNodes = GetChildNodesOrNull(memberNode, root);
            if (childMemberNodes != null)
            {
                foreach (XmlNode childMemberNode in childMemberNodes)
                {
                    if (childMemberNode.Name == "member")
                    {
                        var childNameNode = childMemberNode.SelectSingleNode("name");
                        var childValueNode = childMemberNode.SelectSingleNode("value");

                        if (childNameNode != null && childValueNode != null)
                        {
                            var stringNode = childValueNode.SelectSingleNode("string");
                            if (stringNode != null)
                            {
                                string key = childNameNode.InnerText;
                                if (uppercase) { key = UppercaseFirst(key); }
                                responseDictionary.Add(key, stringNode.InnerText);
                                continue;
                            }

                            var structNode = childValueNode.SelectSingleNode("struct");
                            if (structNode != null)
                            {
                                var subDictionary = new Dictionary<string, string>();

                                XmlNodeList valueChildNodes = structNode.ChildNodes;
                                foreach (XmlNode valueChildNode in valueChildNodes)
                                {
                                    if (valueChildNode.Name == "member")
                                    {
                                        ParseMemberNodeAndAddToDictionary(valueChildNode, subDictionary);
                                    }
                                }

                                responseDictionary.Add(childNameNode.InnerText, subDictionary);
                                continue;
                            }

                            responseDictionary.Add(uppercase ? UppercaseFirst(childNameNode.InnerText) : childNameNode.InnerText, string.Empty);
                        }
                    }
                }
            }

            return responseDictionary;
        }
        /// <summary>
        /// Reads an array of two-member structs: the first member supplies the key and the second
        /// the value. Structs with any other member count are ignored, a nil value drops the entry,
        /// a string with content gives its text, and an empty string or any other type gives "". A
        /// repeated key throws ArgumentException.
        /// </summary>
        public static Dictionary<string,string> ParseCustomOrderAttributes(XmlNode customNode)
        {
            var responseDictionary = new Dictionary<string, string>();

            var dataValueChildNodes = GetChildNodesOrNull(customNode, "value/array/data/value/struct");
            if (dataValueChildNodes != null)
            {
                foreach (XmlNode dataValueNode in dataValueChildNodes)
                {
                    string key = string.Empty;
                    string value = string.Empty;
                    var memberNodes = dataValueNode.SelectNodes("member");
                    if(memberNodes.Count == 2)
                    {
                        var keyMemberNode = memberNodes[0];
                        var valueMemberNode = memberNodes[1];

                        // ChildNodes[1] is taken as the member's value element, which assumes the
                        // children are name then value with no other nodes before it; FirstChild
                        // is then the typed element inside that value.
                        key = keyMemberNode.ChildNodes[1].FirstChild.InnerText;
                        var valueNode = valueMemberNode.ChildNodes[1];

                        if(valueNode.Name == "value"){
                            if(valueNode.FirstChild.Name == "nil"){continue;}
                            if(valueNode.FirstChild.Name == "string"){
                                if(valueNode.FirstChild.FirstChild != null){                        
                                    value = valueNode.FirstChild.FirstChild.InnerText;
                                }
                            }
                        }
                        
                        responseDictionary.Add(key, value);
                    }  
                }
            }

            return  responseDictionary;
        }


        /// <summary>
        /// Adds an entry only for a member with both a name and a value/string child, so members
        /// with other value types are skipped silently; a repeated name throws ArgumentException.
        /// </summary>
        public static void ParseMemberNodeAndAddToDictionary(XmlNode xmlNode, Dictionary<string, string> dictionary)
        {
            if (xmlNode.Name == "member")
            {
                var nameNode = xmlNode.SelectSingleNode("name");
                var valueNode = xmlNode.SelectSingleNode("value/string");
                if (nameNode != null && valueNode != null)
                {
                    dictionary.Add(nameNode.InnerText, valueNode.InnerText);
                }
            }
        }


        public static XmlNodeList GetStructArrayItemsFromMemberNode(XmlNode xmlNode)
        {
            return GetChildNodesOrNull(xmlNode, "value/array/data/value/struct");
        }

        public static XmlNodeList GetMemberNodesFromResponse(XmlNode xmlNode)
        {
            // The path starts at methodResponse, so xmlNode must be the document or the node
            // directly above that element.
            return GetChildNodesOrNull(xmlNode, "methodResponse/params/param/value/struct");
        }

        /// <summary>
        /// Returns every child of the first match, including non-member nodes, which is why callers
        /// filter on Name; it returns null when nothing matches the path.
        /// </summary>
        private static XmlNodeList GetChildNodesOrNull(XmlNode xmlNode, string xpath)
        {
            var dataNode = xmlNode.SelectSingleNode(xpath);
            if (dataNode != null)
            {
                return dataNode.ChildNodes;
            }

            return null;
        }

        #region String conversion methods

        /// <summary>
        /// Inserts a space only at a lower-to-upper transition. "orderStatus" becomes "order
        /// Status", "skuID" becomes "sku ID", and "ABCDef" stays as it is. The initial '\0' is not
        /// lowercase, so no leading space is ever added.
        /// </summary>
        public static string WordifyString(string text)
        {
            StringBuilder sb = new StringBuilder();

            char prevChar = '\0';
            foreach (char ch in text)
            {
                // if transition from lower to upper then add space
                if (Char.IsLower(prevChar) && Char.IsUpper(ch))
                {
                    sb.Append(' ');
                }

                sb.Append(ch);
                prevChar = ch;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Null or empty input returns "". Otherwise only the first character is changed, using
        /// char.ToUpper with the current culture, so "sku" becomes "Sku".
        /// </summary>
        private static string UppercaseFirst(string s)
        {
            // nothing
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            // convert to array of chars
            char[] innerchars = s.ToCharArray();

            // uppercase first char
            innerchars[0] = char.ToUpper(innerchars[0]);

            return new string(innerchars);
        }



        #endregion

    }
}

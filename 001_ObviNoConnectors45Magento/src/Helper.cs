/*
 * Wraps XML-RPC calls so the raw request text, the raw response text and any exception are
 * captured in a MagentoXmlRpcResponse. HandleResponse then either returns the data or logs
 * diagnostics and rethrows, so Process must run before HandleResponse. Reflection helpers map a
 * type's properties to XmlRpcMember names and read property values as text. Builder methods
 * produce eq/in/gteq filter structs. Parsers walk raw XML-RPC member/name/value nodes, and a
 * Records/Record batch document, into dictionaries and ItemBatchRecord lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using CookComputing.XmlRpc;
using System.Reflection;

namespace ObviNo.Connectors45.Magento
{
  public class Helper
  {
    /// <summary>
    /// Hooks the proxy's request and response events so their text is recorded while call runs.
    /// call must go through the same proxy for those fields to fill. Any exception is stored in
    /// Error rather than thrown, so the caller only sees failures by passing the result to
    /// HandleResponse.
    /// </summary>
    public static MagentoXmlRpcResponse<T> Process<T>(Func<T> call, IXmlRpcProxy iprox)
    {
      var response = new MagentoXmlRpcResponse<T>();

      iprox.ResponseEvent += (sender, args) =>
      {
        // The response stream is read as UTF-8. Trace stays null if this event never fires, and
        // becomes an empty string if the body was blank.
        response.Trace = new StreamReader(args.ResponseStream, Encoding.UTF8).ReadToEnd();
      };

      iprox.RequestEvent += (sender, args) =>
      {
        response.Request = new StreamReader(args.RequestStream, Encoding.UTF8).ReadToEnd();
      };

      try
      {
        response.Data = call();
      }
      catch (Exception ex)
      {
        response.Error = ex;
      }

      return response;
    }

    /// <summary>
    /// Logs the request and response, then returns Data when no error was captured. Otherwise it
    /// writes extra hints depending on the exception type and rethrows the stored exception, so
    /// callers get the original exception object.
    /// </summary>
    public static T HandleResponse<T>(MagentoXmlRpcResponse<T> response, string functionCall)
    {


      TraceWriter.Write("HandleResponse({0})", functionCall);
      TraceWriter.Write("Request: {0}", response.Request);
      
      if (response.Trace != null)
      {
        // Newlines are removed so the whole response trace lands on one log line.
        TraceWriter.Write("Response: [{0}]", response.Trace.Replace("\n", string.Empty));
      }

      if (response.Error == null)
        return response.Data;

      TraceWriter.WriteError("Exception occured when making API call - [{0}]", functionCall);

      if (response.Error is XmlRpcIllFormedXmlException)
      {
        var ex = (XmlRpcIllFormedXmlException)response.Error;
        TraceWriter.WriteError("Ill-formed XML found.  Please check XML response.");
        TraceWriter.WriteError("[{0}]", ex.Message);

        // An empty string (not null) means the response event fired but returned no body, which is
        // why blank output gets its own message.
        if (response.Trace == string.Empty)
        {
          TraceWriter.WriteError("XML response from Magento is blank!  Please check your Magento configuration and error logs for any issues.");
        }
      }
      else if (response.Error is XmlRpcTypeMismatchException)
      {
        var ex = (XmlRpcTypeMismatchException)response.Error;
        TraceWriter.WriteError("Type mismatch found.  Please check XML response.");
        TraceWriter.WriteError("[{0}]", ex.Message);
        TraceWriter.WriteError("If you recently upgraded to Magento 1.9.3, please install extension 'DigitalPianism/BugFixes'.");
      }
      else if (response.Error is XmlRpcServerException)
      {
        var ex = (XmlRpcServerException)response.Error;
        TraceWriter.WriteError("[{0}]", ex.Message);

        // This is an exact, case-sensitive comparison with the exception message, so any other
        // server error text only gets the generic message line.
        if(ex.Message == "Internal Server Error")
        {
          TraceWriter.WriteError("Internal Server Error - Please check Magento and Apache logs for more details.");
        }
      }

      throw response.Error;
    }

    /// <summary>
    /// Maps each public property to an entry keyed by its XmlRpcMember name, or by its property
    /// name when it has no such attribute; the value is always the property name. For example,
    /// CustomerId marked with XmlRpcMember("customer_id") gives "customer_id" → "CustomerId". Two
    /// properties yielding the same key make Add throw.
    /// </summary>
    public static Dictionary<string, string> GetPropertyDictionary<T>()
    {
      var props = new Dictionary<string, string>();
      PropertyInfo[] properties = typeof(T).GetProperties();

      foreach (var prop in properties)
      {
        var value = prop.Name;
        var key = prop.Name;

        var attributes = prop.GetCustomAttributes(true);

        foreach (var attribute in attributes)
        {
          var member = attribute as XmlRpcMemberAttribute;
          if (member != null)
          {
            key = member.Member;
            break;
          }
        }

        props.Add(key, value);
      }

      // The dictionary is rebuilt from the entries sorted by key, so callers enumerate in key
      // order.
      props = props.OrderBy(k => k.Key).ToDictionary(k => k.Key, k => k.Value);

      return props;
    }

    public static List<string> GetProperties<T>()
    {
      // Uses plain property names sorted alphabetically and ignores XmlRpcMember attributes,
      // unlike the other two property helpers.
      return typeof(T).GetProperties().OrderBy(prop => prop.Name).Select(prop => prop.Name).ToList();
    }

     /// <summary>
     /// Produces the same names as the keys of GetPropertyDictionary, but as a sorted list, so
     /// duplicate names are kept instead of throwing.
     /// </summary>
     public static List<string> GetPropertiesNew <T>()
    {
      var list = new List<string>();
      PropertyInfo[] properties = typeof(T).GetProperties();

      foreach (var prop in properties)
      {
        var name = prop.Name;

        var attributes = prop.GetCustomAttributes(true);

        foreach (var attribute in attributes)
        {
          var member = attribute as XmlRpcMemberAttribute;
          if (member != null)
          {
            name = member.Member;
            break;
          }
        }

        list.Add(name);               
      }

      list.Sort();

      return list;
    }
    



    /// <summary>
    /// Returns the named property's value as text, or an empty string when the property does not
    /// exist or holds null. The lookup is case-sensitive. A string array is rendered in brackets,
    /// so {"a","b"} becomes "[a, b]"; other non-string types use ToString.
    /// </summary>
    public static string GetValue(object obj, string attribute)
    {
      var value = string.Empty;

      var prop = obj.GetType().GetProperty(attribute);
      if (prop != null)
      {
        var targetValue = prop.GetValue(obj, null);
        if (targetValue != null)
        {
          // Only the simple type name is compared, not the full type.
          if (prop.PropertyType.Name == "String[]")
          {
            var targetStringArray = (string[])targetValue;
            if (targetStringArray != null)
            {
              value = "[" + string.Join(", ", targetStringArray) + "]";
            }
          }
          else if (prop.PropertyType.Name == "String")
          {
            value = (string)targetValue;
          }
          else
          {
            value = targetValue.ToString();
          }
        }
      }

      return value;
    }

    /// <summary>
    /// Returns the MD5 digest of the UTF-8 bytes as lowercase hex. Each of the 16 bytes becomes two
    /// digits through "x2", so the result is always 32 characters.
    /// </summary>
    public static string ConvertPasswordToHash(string password)
    {
      var hash = string.Empty;

      using (MD5 md5Hash = MD5.Create())
      {
        byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(password));
        var sBuilder = new StringBuilder();

        for (int i = 0; i < data.Length; i++)
        {
          sBuilder.Append(data[i].ToString("x2"));
        }

        hash = sBuilder.ToString();
      }

      return hash;
    }

    public static bool IsNumeric(string text)
    {
      // An empty string is rejected explicitly, because All would return true for it. Signs and
      // decimal points fail the check, so "-1" and "1.5" both return false.
      return text != "" && text.All(char.IsDigit);
    }

    /// <summary>
    /// Builds an order filter struct. With limit 1 and an increment id, it returns only an exact
    /// increment_id match and ignores the statuses and the store. Otherwise the status filter
    /// defaults to "pending" when no status is given. For example, statuses
    /// {"processing","complete"}, store "1", id "100000050" and limit 10 give status in [..],
    /// store_id eq "1" and increment_id gteq "100000050".
    /// </summary>
    public static XmlRpcStruct BuildOrderXmlRpcStruct(string[] requestedStatuses, string store_id, string order_increment_id, int limit)
    {
      var xmlRpcStruct = new XmlRpcStruct();

      if(limit == 1 && order_increment_id != string.Empty)
      {
        var orderIncrement = new XmlRpcStruct();
        orderIncrement.Add("eq", order_increment_id);
        xmlRpcStruct.Add("increment_id", orderIncrement);
        return xmlRpcStruct;
      }

      var statusStruct = new XmlRpcStruct();
      
      if(requestedStatuses.Count() == 0)
      {
        statusStruct.Add("eq", "pending");
      }
      else if (requestedStatuses.Count() == 1)
      {
        statusStruct.Add("eq", requestedStatuses.First());
      }
      else
      {
        // With several statuses the whole array is sent under "in"; with one, the value is sent
        // under "eq".
        statusStruct.Add("in", requestedStatuses);
      }

      xmlRpcStruct.Add("status", statusStruct);

      if (store_id != string.Empty)
      {
        var storeIdStruct = new XmlRpcStruct();
        storeIdStruct.Add("eq", store_id);
        xmlRpcStruct.Add("store_id", storeIdStruct);
      }

      if (order_increment_id != string.Empty)
      {
        var incrementIdStruct = new XmlRpcStruct();
        incrementIdStruct.Add("gteq", order_increment_id);
        xmlRpcStruct.Add("increment_id", incrementIdStruct);
      }

      return xmlRpcStruct;
    }

    /// <summary>
    /// Same store and increment filters as the order builder but without a status clause. Passing
    /// an empty string for either argument leaves that clause out, and both empty gives an empty
    /// struct.
    /// </summary>
    public static XmlRpcStruct BuildXmlRpcStruct(string store_id, string increment_id)
    {
      var xmlRpcStruct = new XmlRpcStruct();

      if (store_id != string.Empty)
      {
        var storeIdStruct = new XmlRpcStruct();
        storeIdStruct.Add("eq", store_id);
        xmlRpcStruct.Add("store_id", storeIdStruct);
      }

      if (increment_id != string.Empty)
      {
        var incrementIdStruct = new XmlRpcStruct();
        incrementIdStruct.Add("gteq", increment_id);
        xmlRpcStruct.Add("increment_id", incrementIdStruct);
      }

      return xmlRpcStruct;
    }
    /// <summary>
    /// Parses a batch result whose root holds Records/Record elements into ItemBatchRecord objects.
    /// Records without a Sku element are skipped. Error, Warning, New and Id are optional, and New
    /// counts as true only when its text is exactly "1". Malformed XML makes XElement.Parse throw.
    /// </summary>
    public static List<ItemBatchRecord> ParseRecordListFromResponse(string response)
    {
      TraceWriter.Write("ParseRecordListFromResponse()");
      TraceWriter.Write("Response: [{0}]", response);
      var recordList = new List<ItemBatchRecord>();

      XElement xml = XElement.Parse(response);

      TraceWriter.Write("Parsed to XElement.");

      IEnumerable<XElement> records = xml.XPathSelectElements("Records/Record");
      if (records != null)
      {
        TraceWriter.Write("Begin XElement <Record> iteration.");

        foreach (var record in records)
        {
          var skuElement = record.XPathSelectElement("Sku");
          if (skuElement != null)
          {
            var rec = new ItemBatchRecord();

            rec.sku = skuElement.Value;

            var errorElement = record.XPathSelectElement("Error");
            if (errorElement != null)
            {
              rec.error = errorElement.Value;
            }

            var warningElement = record.XPathSelectElement("Warning");
            if (warningElement != null)
            {
              rec.warning = warningElement.Value;
            }

            var newElement = record.XPathSelectElement("New");
            if (newElement != null)
            {
              rec.isNew = newElement.Value == "1";
            }
            
            var idElement = record.XPathSelectElement("Id");
            if (idElement != null)
            {
              rec.id = idElement.Value;
            }
            
            recordList.Add(rec);
          }

        }
      }

      return recordList;
    }

    /// <summary>
    /// Treats every value in the member's array as a struct and converts it with
    /// ParseMemberChildStructToDictionary. Because root is "struct", the path is relative to each
    /// array value node.
    /// </summary>
    public static List<Dictionary<string, object>> ParseMemberChildStructArrayToDictionaryList(XmlNode memberNode)
    {
      var dicts = new List<Dictionary<string, object>>();

      // look for each <value><struct> node in the <array>
      var memberNodes = memberNode.SelectNodes("value/array/data/value");

      foreach (XmlNode child in memberNodes)
      {
        dicts.Add(ParseMemberChildStructToDictionary(child, "struct"));
      }

      return dicts;
    }

    /// <summary>
    /// Converts the members of a struct into a dictionary. A string value is stored under its name
    /// with the first letter upper-cased, unless uppercase is false. A nested struct becomes a
    /// Dictionary&lt;string,string&gt; of only its string members, under the unchanged name. Any
    /// other value type is stored as an empty string under the upper-cased name, whatever the flag
    /// says. For example, name "firstname" with string "Ann" gives "Firstname" → "Ann". A repeated
    /// key makes Add throw.
    /// </summary>
    public static Dictionary<string, object>ParseMemberChildStructToDictionary (XmlNode memberNode, string root = "value/struct", bool uppercase = true)
    {
      var dict = new Dictionary<string, object>();

      // member childnodes return <value><struct> first, then we need to parse the members into the new structure
      var childNodes = GetChildNodesOrNull(memberNode, root);
      if (childNodes != null)
      {
        foreach (XmlNode child in childNodes)
        {
          if (child.Name == "member") // only parse nodes of interest
          {
            var name = child.SelectSingleNode("name");
            var value = child.SelectSingleNode("value");
            if (name != null && value != null)
            {
              var subNode = value.SelectSingleNode("string");
              if(subNode != null)
              {
                var key = name.InnerText;
                if(uppercase)
                {
                  key = UppercaseFirst(key);
                }
                dict.Add(key , subNode.InnerText);
              } 
              else
              {
                subNode = value.SelectSingleNode("struct");
                if(subNode != null)
                {
                  var subDict = new Dictionary<string, string>();
                  var subNodes = subNode.ChildNodes;
                  foreach(XmlNode sub in subNodes)
                  {
                    if(sub.Name == "member")
                    {
                      ParseMemberNodeAndAddToDictionary(sub, subDict);
                    }
                  }
                  dict.Add(name.InnerText, subDict);
                }
                else
                {
                  dict.Add(UppercaseFirst(name.InnerText), "");
                }
              }
            }
          }
        }
      }

      return dict;
    }

    /// <summary>
    /// Reads an array of two-member structs as key/value pairs: the first member's value becomes
    /// the key and the second member's value becomes the value. Structs with any other member count
    /// are ignored. The code relies on each member having name as its first child node and value as
    /// its second.
    /// </summary>
    public static Dictionary<string, string> ParseCustomOrderAttributes(XmlNode customNode)
    {
      var dict = new Dictionary<string, string>();

      var childNodes = GetChildNodesOrNull(customNode, "value/array/data/value/struct");
      if (childNodes != null)
      {
        foreach (XmlNode child in childNodes)
        {
          string name = string.Empty;
          string value = string.Empty;

          var structNodes = child.SelectNodes("member");
          if (structNodes.Count == 2)
          {
            var keyMemberNode = structNodes[0];
            var valueMemberNode = structNodes[1];

            name = keyMemberNode.ChildNodes[1].FirstChild.InnerText;

            var valueChildNode = valueMemberNode.ChildNodes[1];

            if (valueChildNode.Name == "value")
            {
              if (valueChildNode.FirstChild.Name == "nil")
              {
                // Pairs whose value is nil are left out of the dictionary entirely.
                continue;
              }
              else if (valueChildNode.FirstChild.Name == "string")
              {
                // An empty string element has no child text node, so the value stays an empty
                // string.
                if (valueChildNode.FirstChild.FirstChild != null)
                {
                  value = valueChildNode.FirstChild.FirstChild.InnerText;
                }
              }

            }

            dict.Add(name, value);
          }
        }
      }

      return dict;
    }

    /// <summary>
    /// Adds only members whose value is a string. Other members are silently ignored, and a
    /// duplicate name makes Add throw.
    /// </summary>
    public static void ParseMemberNodeAndAddToDictionary(XmlNode xmlNode, Dictionary<string, string> dictionary)
    {
      if (xmlNode.Name == "member")
      {
        var name = xmlNode.SelectSingleNode("name");
        var value = xmlNode.SelectSingleNode("value/string");
        if (name != null && value != null)
        {
          dictionary.Add(name.InnerText, value.InnerText);
        }
      }
    }

    public static XmlNodeList GetStructArrayItemsFromMemberNode(XmlNode xmlNode)
    {
      return GetChildNodesOrNull(xmlNode, "value/array/data/value/struct");
    }

    public static XmlNodeList GetMemberNodesFromResponse(XmlNode xmlNode)
    {
      return GetChildNodesOrNull(xmlNode, "methodResponse/params/param/value/struct");
    }

    /// <summary>
    /// Returns the children of the first node matching xpath, or null if there is none, so every
    /// caller must check for null before iterating.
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
    /// Inserts a space wherever a lowercase letter is followed by an uppercase one, so
    /// "CustomerGroupId" becomes "Customer Group Id". Runs of capitals stay together, so "SKUCode"
    /// is unchanged. The '\0' start value is not lowercase, so no leading space is added.
    /// </summary>
    public static string WordifyString(string text)
    {
      var sb = new StringBuilder();
      char previousChar = '\0';
      foreach (char c in text)
      {
        if (char.IsLower(previousChar) && char.IsUpper(c))
        {
          sb.Append(' ');
        }
        sb.Append(c);
        previousChar = c;
      }

      return sb.ToString();
    }

    /// <summary>
    /// Upper-cases only the first character and leaves the rest untouched. Both null and empty
    /// input return an empty string.
    /// </summary>
    private static string UppercaseFirst(string s)
    {
      // Check for empty string.
      if (string.IsNullOrEmpty(s))
      {
        return string.Empty;
      }
      // Return char and concat substring.
      char[] innerchars = s.ToCharArray();
      innerchars[0] = char.ToUpper(innerchars[0]);
      return new string(innerchars);
  }
  }




}

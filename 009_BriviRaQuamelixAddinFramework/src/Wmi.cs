/*
 * Queries Windows Management Instrumentation (WMI) classes on the host and turns the results into
 * XML, JSON, dictionaries, single strings or a list of Plug and Play devices. Each query method
 * builds its own ManagementObjectSearcher from a class name, an optional scope and sometimes a
 * filter or a property, then walks the returned objects and disposes each one and the searcher
 * when it is done. The XML and JSON builders share the same value formatting, in which string and
 * unsigned-number arrays are flattened into space-separated text. Several overloads and the two
 * cached identity properties hand their work to the CommonUtils WMI helper instead of querying
 * directly. Errors are mostly caught and logged, so callers get partial or placeholder output
 * instead of exceptions.
 */
using System;
using System.Management;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace BriviRa.Quamelix.AddinFramework
{
    /// <summary>
    /// Gets info for this host machine
    /// </summary>
    internal class Wmi
    {
        /// <summary>
        /// Cache for HardDiskSerialNumber. It is refilled on any read while it is null or empty, so
        /// a failed or empty lookup is tried again on the next read.
        /// </summary>
        private static string _hardDiskSerialNumber;
        private static string _processorId;

        /// <summary>
        /// Gets all WMI info of a key
        /// </summary>
        public static string GetInfo(string wmiKey, string prefix)
        {
            // The null scope is cast to string so the call resolves to the three-string overload
            // and not to one taking another parameter type.
            return GetInfo(wmiKey, prefix, (string)null);
        }

        /// <summary>
        /// Gets all WMI info of a key within a scope
        /// </summary>
        public static string GetInfo(string wmiKey, string prefix, string scope)
        {
            return QuameLix.CommonUtils.WMI.GetInfo(wmiKey, prefix, scope, "*", false);
        }

        /// <summary>
        /// Gets WMI info as XML
        /// </summary>
        public static string GetInfoXml(string wmiKey, string prefix, string scope, List<string> excludeProps)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection results = null;
            XmlDocument doc = new XmlDocument();
            // The root element is created before the try blocks, so even a total failure returns
            // at least "<wmiInfo/>".
            doc.LoadXml("<wmiInfo/>");
            try
            {
                searcher = new ManagementObjectSearcher(scope, "select * from " + wmiKey);
                // With no prefix, element names come from the class name with a case-insensitive
                // "Win32_" removed, for example "Win32_Processor" gives "Processor".
                string nodeName = !string.IsNullOrEmpty(prefix) ? prefix : Regex.Replace(wmiKey, "Win32_", "", RegexOptions.IgnoreCase);
                XmlNode node;
                try
                {
                    results = searcher.Get();
                    foreach (ManagementObject item in results)
                    {
                        string name;
                        // Objects without a Name property, or with a null one, throw here, and the
                        // object's own ToString text is used as its name instead.
                        try
                        {
                            name = item["Name"].ToString();
                        }
                        catch
                        {
                            name = item.ToString();
                        }
                        // Each WMI object becomes one element named after nodeName, carrying a
                        // "name" attribute and one child element per property.
                        node = doc.CreateNode(XmlNodeType.Element, Xml.XmlEncode(nodeName), null);
                        Xml.SetAttribute(doc, node, "name", Xml.XmlEncode(name));
                        if (item.Properties.Count <= 0)
                        {
                            node.InnerText = "No information available";
                        }
                        else
                        {
                            foreach (PropertyData property in item.Properties)
                            {
                                // Excluded property names are matched without regard to case, so
                                // "caption" also skips "Caption".
                                if (excludeProps != null && excludeProps.Count > 0 && excludeProps.Contains(property.Name, StringComparer.OrdinalIgnoreCase)) continue;

                                object value = property.Value;
                                string text = value == null ? null : value.ToString();
                                XmlNode child = doc.CreateNode(XmlNodeType.Element, Xml.XmlEncode(property.Name), null);
                                // Null or empty values still produce an empty child element. Only
                                // the element's text is left unset.
                                if (!string.IsNullOrEmpty(text))
                                {
                                    // An array's ToString returns its type name, which is never
                                    // empty, so arrays reach this switch and get their elements
                                    // joined here.
                                    switch (value.GetType().ToString())
                                    {
                                        case "System.String[]":
                                            StringBuilder strings = new StringBuilder();
                                            // Joins with a trailing space, so {"a","b"} becomes "a
                                            // b ".
                                            foreach (string s in (string[])property.Value) strings.Append(s + " ");
                                            text = strings.ToString();
                                            break;
                                        case "System.UInt16[]":
                                        case "System.UInt32[]":
                                        case "System.UInt64[]":
                                            StringBuilder numbers = new StringBuilder();
                                            foreach (object number in (Array)property.Value) numbers.Append(number + " ");
                                            text = numbers.ToString();
                                            break;
                                    }
                                    child.InnerText = text;
                                }
                                node.AppendChild(child);
                            }
                        }
                        item.Dispose();
                        doc.DocumentElement.AppendChild(node);
                    }
                    results.Dispose();
                }
                catch (Exception ex)
                {
                    // A failure during enumeration adds an element holding a fixed message plus an
                    // Error element with the exception text. Objects already appended stay in the
                    // output.
                    node = doc.CreateNode(XmlNodeType.Element, Xml.XmlEncode(nodeName), null);
                    node.InnerText = "Unable to get WMI info due to error";
                    doc.DocumentElement.AppendChild(node);
                    XmlNode error = doc.CreateNode(XmlNodeType.Element, "Error", null);
                    error.InnerText = ex.Message;
                    doc.DocumentElement.AppendChild(error);
                }
            }
            catch (Exception ex)
            {
                // This outer handler catches failures outside the enumeration, such as building
                // the searcher. These are logged, and the document is returned as it stands.
                Utils.LogException(ex);
            }
            finally
            {
                if (results != null) results.Dispose();
                if (searcher != null) searcher.Dispose();
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// Gets a single WMI property of the first matching object
        /// </summary>
        public static string GetInfo(string wmiKey, string prefix, string scope, string property)
        {
            string info = null;
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection results = null;
            try
            {
                // Only the requested property is selected, and the same name is then used to read
                // it back from the first object.
                searcher = new ManagementObjectSearcher(scope, string.Format("select {0} from {1}", property, wmiKey));
                results = searcher.Get();
                // Count is checked first so an empty result skips enumeration and leaves info
                // null.
                if (results.Count > 0)
                {
                    ManagementObjectCollection.ManagementObjectEnumerator enumerator = results.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        ManagementBaseObject item = enumerator.Current;
                        if (item.Properties.Count > 0)
                        {
                            PropertyData data = item.Properties[property];
                            object value = data.Value;
                            if (value != null)
                            {
                                // Scalar values are trimmed. Array values keep the trailing space
                                // added by the join below.
                                info = value.ToString().Trim();
                                if (!string.IsNullOrEmpty(info))
                                {
                                    // For arrays, the ToString result is only the type name, so it
                                    // is replaced here. Only string[] and ushort[] are expanded in
                                    // this overload.
                                    switch (value.GetType().ToString())
                                    {
                                        case "System.String[]":
                                            StringBuilder strings = new StringBuilder();
                                            foreach (string s in (string[])value) strings.Append(s + " ");
                                            info = strings.ToString();
                                            break;
                                        case "System.UInt16[]":
                                            StringBuilder numbers = new StringBuilder();
                                            foreach (ushort number in (ushort[])data.Value) numbers.Append(number + " ");
                                            info = numbers.ToString();
                                            break;
                                    }
                                }
                            }
                        }
                        item.Dispose();
                    }
                }
                results.Dispose();
            }
            catch (Exception ex)
            {
                // Errors go to the debug output only, and null is returned. Callers cannot tell an
                // error apart from a missing value.
                Utils.WriteToDebugView(wmiKey + ": Unable to get WMI info due to the following error:\r\n" + ex.Message);
            }
            finally
            {
                if (results != null) results.Dispose();
                if (searcher != null) searcher.Dispose();
            }
            return info;
        }

        /// <summary>
        /// Gets WMI info as JSON
        /// </summary>
        public static string GetInfoJson(string wmiKey, string prefix)
        {
            return GetInfoJson(wmiKey, prefix, (string)null);
        }

        /// <summary>
        /// Gets WMI info as JSON within a scope
        /// </summary>
        public static string GetInfoJson(string wmiKey, string prefix, string scope)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection results = null;
            StringBuilder json = new StringBuilder();
            try
            {
                // The scope is passed straight to the searcher, and a null scope leaves it on its
                // default namespace.
                searcher = new ManagementObjectSearcher(scope, "select * from " + wmiKey);
                string keyName = !string.IsNullOrEmpty(prefix) ? prefix : Regex.Replace(wmiKey, "Win32_", "", RegexOptions.IgnoreCase);
                try
                {
                    results = searcher.Get();
                    foreach (ManagementObject item in results)
                    {
                        string name;
                        try
                        {
                            name = item["Name"].ToString();
                        }
                        catch
                        {
                            name = item.ToString();
                        }
                        StringBuilder entry = new StringBuilder();
                        // Every fragment begins with a comma, so there is no need to track which
                        // one is first. The leading comma is cut off when the object is closed.
                        entry.AppendFormat(",{0}:{1}", Json.EncodeJsString(keyName), Json.EncodeJsString(name));
                        if (item.Properties.Count <= 0)
                        {
                            entry.AppendFormat(",{0}:{1}", "NoInfo", "No information available");
                        }
                        else
                        {
                            foreach (PropertyData property in item.Properties)
                            {
                                object value = property.Value;
                                string text = value == null ? null : value.ToString();
                                // Unlike the XML output, null and empty properties are left out of
                                // the JSON entirely.
                                if (string.IsNullOrEmpty(text)) continue;

                                switch (value.GetType().ToString())
                                {
                                    case "System.String[]":
                                        StringBuilder strings = new StringBuilder();
                                        foreach (string s in (string[])property.Value) strings.Append(s + " ");
                                        text = strings.ToString();
                                        entry.AppendFormat(",{0}:{1}", Json.EncodeJsString(property.Name), Json.EncodeJsString(text));
                                        break;
                                    case "System.UInt16[]":
                                    case "System.UInt32[]":
                                    case "System.UInt64[]":
                                        StringBuilder numbers = new StringBuilder();
                                        foreach (object number in (Array)property.Value) numbers.Append(number + " ");
                                        text = numbers.ToString();
                                        // Number arrays are written as a quoted space-separated
                                        // list such as "1 2 ", as string arrays are.
                                        entry.AppendFormat(",{0}:{1}", Json.EncodeJsString(property.Name), Json.EncodeJsString(text));
                                        break;
                                    default:
                                        // Text that is a JSON number is written as a bare
                                        // number, e.g. "42" gives 42; everything else is quoted.
                                        entry.AppendFormat(",{0}:{1}", Json.EncodeJsString(property.Name), Regex.IsMatch(text, @"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?\z") ? text : Json.EncodeJsString(text));
                                        break;
                                }
                            }
                        }
                        // Removes the leading comma and wraps the fields in braces, so
                        // ",\"Processor\":\"CPU0\",\"Family\":2" becomes {
                        // "Processor":"CPU0","Family":2 }.
                        json.AppendFormat(",{{ {0} }}", entry.Length > 0 ? entry.ToString(1, entry.Length - 1) : "");
                        item.Dispose();
                    }
                    results.Dispose();
                }
                catch (Exception ex)
                {
                    // On an enumeration error, one extra object holding the message and the
                    // exception text is added after any objects already written.
                    json.Append(",{");
                    json.AppendFormat("{0}:{1}", Json.EncodeJsString(keyName), Json.EncodeJsString("Unable to get WMI info due to error"));
                    json.AppendFormat(",{0}:{1}", Json.EncodeJsString("Error"), Json.EncodeJsString(ex.Message));
                    json.Append("}");
                }
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
            finally
            {
                if (results != null) results.Dispose();
                if (searcher != null) searcher.Dispose();
            }
            StringBuilder result = new StringBuilder();
            // Cuts off the first object's leading comma and wraps the objects in brackets. With
            // nothing collected, the result is "[]".
            result.AppendFormat("[{0}]", json.Length > 0 ? json.ToString(1, json.Length - 1) : "");
            return result.ToString();
        }

        /// <summary>
        /// Gets the properties of the first matching WMI object
        /// </summary>
        public static Dictionary<string, object> GetInfoObject(string wmiKey, string prefix, string scope, string filter)
        {
            Dictionary<string, object>[] objects = GetInfoObjects(wmiKey, prefix, scope, filter, 1);
            // Asks for at most one object and returns null, not an empty dictionary, when nothing
            // matches or the query fails.
            return objects.Length != 0 ? objects[0] : null;
        }

        /// <summary>
        /// Gets the properties of all matching WMI objects
        /// </summary>
        public static Dictionary<string, object>[] GetInfoObjects(string wmiKey, string prefix, string scope, string filter)
        {
            // A limit of 0 means every matching object is returned.
            return GetInfoObjects(wmiKey, prefix, scope, filter, 0);
        }

        /// <summary>
        /// Gets the properties of matching WMI objects, up to a limit (0 for no limit)
        /// </summary>
        public static Dictionary<string, object>[] GetInfoObjects(string wmiKey, string prefix, string scope, string filter, int limit)
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection results = null;
            // The set compares dictionaries by reference, and each one is newly created, so every
            // matching object is kept.
            HashSet<Dictionary<string, object>> objects = new HashSet<Dictionary<string, object>>();
            try
            {
                StringBuilder query = new StringBuilder();
                query.AppendFormat("select * from {0}", wmiKey);
                // The filter is added unchanged as a WQL where clause, for example "DriveType = 3"
                // gives "select * from Win32_LogicalDisk where DriveType = 3".
                if (!string.IsNullOrEmpty(filter)) query.AppendFormat(" where {0}", filter);
                searcher = new ManagementObjectSearcher(scope, query.ToString());
                results = searcher.Get();
                foreach (ManagementObject item in results)
                {
                    Dictionary<string, object> properties = new Dictionary<string, object>();
                    foreach (PropertyData property in item.Properties)
                    {
                        // Values are stored as WMI returns them, without the string formatting the
                        // XML and JSON methods apply.
                        properties.Add(property.Name, property.Value);
                    }
                    item.Dispose();
                    objects.Add(properties);
                    // Stops once the count reaches a positive limit, so a limit of 1 reads only
                    // the first object. A zero or negative limit reads all of them.
                    if (limit > 0 && limit == objects.Count) break;
                }
            }
            catch (Exception ex)
            {
                // On an error, the objects gathered so far are still returned, so the array may be
                // partial or empty.
                Utils.LogException(ex);
            }
            finally
            {
                if (results != null) results.Dispose();
                if (searcher != null) searcher.Dispose();
            }
            return objects.ToArray();
        }

        /// <summary>
        /// Gets a PNP device
        /// </summary>
        /// <returns>A PNP device</returns>
        public static List<BCPnPDevice> GetPNPDeviceList()
        {
            List<BCPnPDevice> devices = new List<BCPnPDevice>();
            try
            {
                // The query always covers every Win32_PnPEntity on the local default namespace. It
                // takes no scope or filter.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("SELECT Name, PNPDeviceID, Status FROM Win32_PnPEntity")))
                {
                    using (ManagementObjectCollection results = searcher.Get())
                    {
                        foreach (ManagementObject device in results)
                        {
                            // A missing value for Name, PNPDeviceID or Status is stored as an
                            // empty string, so callers never see null fields.
                            devices.Add(new BCPnPDevice
                            {
                                Name = device["Name"] == null ? "" : device["Name"].ToString(),
                                PNPDeviceID = device["PNPDeviceID"] == null ? "" : device["PNPDeviceID"].ToString(),
                                Status = device["Status"] == null ? "" : device["Status"].ToString()
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any exception is swallowed, and the devices read before it are returned.
            return devices;
        }

        /// <summary>
        /// Gets WMI info as JSON with the given options
        /// </summary>
        public static string GetInfoJson(string wmiKey, string prefix, string scope, List<string> excludeProps, List<string> includeProps, string condition, bool addHeader, bool formatAsJsonArray, bool valueOnly, out bool hasException)
        {
            // Passes all options on unchanged, and hasException is set by the helper.
            return QuameLix.CommonUtils.WMI.GetWmiInfoJson(wmiKey, prefix, scope, excludeProps, includeProps, condition, addHeader, formatAsJsonArray, valueOnly, out hasException);
        }

        /// <summary>
        /// Gets the serial number of the hard disk drive where the Windows is installed
        /// </summary>
        internal static string HardDiskSerialNumber
        {
            get
            {
                // Queries the SerialNumber of Win32_DiskDrive with no scope and keeps the result
                // for later reads.
                if (string.IsNullOrEmpty(_hardDiskSerialNumber))
                {
                    _hardDiskSerialNumber = QuameLix.CommonUtils.WMI.GetInfo("Win32_DiskDrive", null, null, "SerialNumber", false);
                }
                return _hardDiskSerialNumber;
            }
        }

        /// <summary>
        /// Gets the processor id
        /// </summary>
        internal static string ProcessorId
        {
            get
            {
                // Same caching rule as HardDiskSerialNumber: an empty or null result is not kept,
                // so the query runs again next time.
                if (string.IsNullOrEmpty(_processorId))
                {
                    _processorId = QuameLix.CommonUtils.WMI.GetInfo("Win32_Processor", null, null, "ProcessorId", false);
                }
                return _processorId;
            }
        }

        /// <summary>
        /// Initializes WMI to perform a method
        /// </summary>
        /// <param name="query"></param>
        /// <param name="method"></param>
        internal static void InitWmiForMethod(string query, bool writeEx, bool throwEx, string scope, Action<ManagementObjectCollection> method)
        {
            try
            {
                // The writeEx and throwEx arguments are not passed on here. They only decide what
                // happens to an exception that escapes the helper.
                QuameLix.CommonUtils.WMI.InitWmiForMethod(query, true, scope, method);
                return;
            }
            catch (Exception ex)
            {
                // When both flags are false, the exception is dropped and the method returns as if
                // it had succeeded.
                if (writeEx) Utils.LogException(ex);
                if (throwEx) throw;
            }
        }

        #region Inner Classes

        /// <summary>
        /// Holds the three properties GetPNPDeviceList reads from each Win32_PnPEntity.
        /// </summary>
        public class BCPnPDevice
        {
            public string Name;
            public string PNPDeviceID;
            public string Status;
        }

        #endregion
    }
}

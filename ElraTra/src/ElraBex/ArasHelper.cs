/*
 * Connects to an Aras Innovator server through IOM and carries out the indexing service's reads
 * and writes there: it loads index configurations, reads and removes queue records, builds
 * Document objects with mapped field names, resolves file URLs and permissions, and records
 * crawler and agent state. Every server call goes through the applyItem or applyMethod wrappers.
 * On a WebException or fault code 999 they rebuild the connection with createConnection, wait a
 * minute and send the same request again, with no limit on attempts. The connection, the session
 * context, the per-instance keyed-name cache, the language list and the static file-type map are
 * shared state. The constructor logs in and loads languages before any other call, and after
 * CloseConnection the next use of the inn property logs in again.
 */
#define CODE_ANALYSIS

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Aras.IOM;
using ArasES_Models;
using MimeVio.Common;

namespace ElraBex
{
    /// <summary>
    /// Fields are read and written without any locking. The file-type map is static, so every
    /// instance in the process shares it.
    /// </summary>
    public class ArasHelper
    {
        #region private fields

        /// <summary>
        /// IsFileType compares against this value. GetQueueRecords also assigns it to any queue
        /// record whose indexed_type contains a colon.
        /// </summary>
        private const string FileItemType = "File";
        private const string SolrDateTimePattern = "yyyy-MM-ddTHH:mm:ssZ";
        /// <summary>
        /// T is not a custom format specifier, so it is copied literally. Values formatted this way
        /// carry no zone marker.
        /// </summary>
        private const string ArasDateTimePattern = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// This pattern is passed to ConvertNeutralToUtcDateTime, and the Z is emitted literally,
        /// so the resulting string is read back as UTC.
        /// </summary>
        private const string ArasUTCDateTimePattern = "yyyy-MM-ddTHH:mm:ssZ";
        public const string UrlVariableName = "ES_SolrUrl";

        /// <summary>
        /// writeLogMsg(Item) fills this with the error detail, the error source and at most the
        /// first 512 characters of the item's XML.
        /// </summary>
        private const string ErrorItemPattern = "Detail: {0} Source: {1} (Original item: {2})";
        /// <summary>
        /// Placeholder {1} receives the line where writeLogMsg was called, not the line where the
        /// exception was thrown.
        /// </summary>
        private const string ExceptionPattern = "{0} Line: {1} Source: {2} Data: {3} Inner Exception: {4} Stack Trace: {5}";
        /// <summary>
        /// 300000 ms is five minutes, applied to both the read/write timeout and the request
        /// timeout of the HTTP connection.
        /// </summary>
        private const int ConnectionTimeout = 300000;
        /// <summary>
        /// 60000 ms is one minute, slept after each failed login or connection error before the
        /// next attempt.
        /// </summary>
        private const int _iReconnectInterval = 60000;
        /// <summary>
        /// GetItemsToLoad logs progress each time the item index is a nonzero multiple of this
        /// value, so at 1000, 2000 and so on.
        /// </summary>
        private const int _iQueuePaging = 1000;
        /// <summary>
        /// Cap on how much of an error item's XML reaches the log.
        /// </summary>
        private const int _iErrorItemMaxLength = 512;

        private const string _sLicenseName = "Aras.EnterpriseSearch";
        private const string _sLicenseError = "Aras.EnterpriseSearch license hasn't activated.";
        private const string _sConnectionError = "Please, check data in the service.config file. Error details: {0}";
        /// <summary>
        /// Filled with names joined by "','", so the list ["Part","Doc"] becomes [ItemType].name in
        /// ('Part','Doc').
        /// </summary>
        private const string _sNonVersionableItemTypesPattern = "[ItemType].name in ('{0}')";
        /// <summary>
        /// Filled with Item.XPathResultItem and a property name to pick the Property item with that
        /// name from a result.
        /// </summary>
        private const string _sPropertyXPathPattern = "{0}[name='{1}']";
        /// <summary>
        /// The argument must already be a quoted, comma-separated list such as 'name','state'.
        /// </summary>
        private const string _sPropertyPattern = "[Property].name in ({0})";
        private const string _sFileTypePattern = "{0}:{1}";
        private const string _sNoFileTypeIdFoundPattern = "No FileTypeId was found for the '{0}' file extension.";
        /// <summary>
        /// isError treats a fault with this code as success, so an empty result is not logged or
        /// reported as an error.
        /// </summary>
        private const string _sNoItemsFoundFaultCode = "0";
        /// <summary>
        /// isConnectionError treats this fault code as a lost connection, which sends the apply
        /// wrappers into reconnect and retry.
        /// </summary>
        private const string _sHttpServerConnectionFaultCode = "999";

        /// <summary>
        /// Maps a file extension to a FileType id. It is filled once on first use of dictFileTypes
        /// and never refreshed for the life of the process.
        /// </summary>
        static Dictionary<string, string> _dictFileTypes;
        /// <summary>
        /// Set to null by CloseConnection. The inn property uses null as its signal to reconnect.
        /// </summary>
        Innovator _inn;
        HttpServerConnection _connHTTP;
        I18NSessionContext _i18context;
        string _sArasInnovatorURL, _sArasInnovatorDB;
        string _sLogin, _sPassword;
        /// <summary>
        /// Invoked through DynamicInvoke with three arguments (message, calling method name,
        /// calling class name), so the delegate must accept exactly that shape.
        /// </summary>
        Delegate _logger;
        /// <summary>
        /// Caches the keyed_name for each referenced id, including empty results, so every id is
        /// looked up on the server at most once per instance.
        /// </summary>
        Dictionary<string, string> _dictKeyedNames;
        /// <summary>
        /// Language codes read once in the constructor. Every ml_string property is read once for
        /// each of them.
        /// </summary>
        List<string> _lstLanguages;

        #endregion

        #region private properties

        /// <summary>
        /// Reconnects whenever _inn is null. createConnection returns only after a successful
        /// login, or when an exception other than WebException escapes, so this property can block
        /// for as long as the server stays unreachable.
        /// </summary>
        private Innovator inn
        {
            get
            {
                if (_inn == null)
                {
                    createConnection();
                }
                return _inn;
            }
        }

        /// <summary>
        /// Created on first use from the current connection. CloseConnection clears it, so a
        /// reconnect also produces a fresh session context.
        /// </summary>
        private I18NSessionContext i18context
        {
            get
            {
                if ((_i18context == null) && (inn != null))
                {
                    _i18context = inn.getI18NSessionContext();
                }
                return _i18context;
            }
        }
        #endregion

        #region public methods

        [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        public struct ItemInfo
        {
            public string Id { get; set; }
            public string RootId { get; set; }
            public DateTime? IndexedOn { get; set; }
            public DateTime? ModifiedOn { get; set; }
            public string FileTypeId { get; set; }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public static bool IsFileType(string type)
        {
            return String.Equals(type.ToUpper(), FileItemType.ToUpper());
        }

        /// <summary>
        /// Returns an empty string instead of throwing when hashing fails, after logging the
        /// exception.
        /// </summary>
        public string CalcMD5(string value)
        {
            string sResultHash = String.Empty;
            try
            {
                sResultHash = Innovator.ScalcMD5(value);
            }
            catch (Exception ex)
            {
                writeLogMsg(ex);
            }
            return sResultHash;
        }

        #endregion

        #region public methods and constructor

        /// <summary>
        /// The first access queries FileType items on the server. Later accesses, from any
        /// instance, reuse the static map.
        /// </summary>
        private Dictionary<string, string> dictFileTypes
        {
            get
            {
                if (_dictFileTypes == null)
                {
                    _dictFileTypes = getFileTypes();
                }
                return _dictFileTypes;
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Login")]
        public ArasHelper(Delegate logMethod, string sArasInnovatorURL, string sArasInnovatorDB, string sLogin, string sPassword)
        {
            _logger = logMethod;

            _sArasInnovatorURL = sArasInnovatorURL;
            _sArasInnovatorDB = sArasInnovatorDB;
            _sLogin = sLogin;
            _sPassword = sPassword;

            _dictKeyedNames = new Dictionary<string, string>();

            createConnection();
            _lstLanguages = getLanguages();
        }

        public bool ConsumeLicense()
        {
            try
            {
                inn.ConsumeLicense(_sLicenseName);
            }
            catch
            {
                writeLogMsg(_sLicenseError);
                return false;
            }
            return true;
        }

        public void CloseConnection()
        {
            _i18context = null;
            _inn = null;
            if (_connHTTP != null)
            {
                _connHTTP.Logout();
            }
        }

        public List<string> GetNonVersionableItemTypes(List<string> lstItemTypes)
        {
            var lstNonVersionableItemTypes = new List<string>();
            Item itmItemTypes = inn.newItem("ItemType", "get");
            itmItemTypes.setProperty("is_versionable", "0");
            itmItemTypes.setAttribute("where", string.Format(_sNonVersionableItemTypesPattern, string.Join("','", lstItemTypes.Select(t => t == null ? t : t.Replace("'", "''")))));
            itmItemTypes.setAttribute("select", "name");
            itmItemTypes = applyItem(itmItemTypes);
            // A failure is logged here, but the loop below still runs over whatever the returned
            // item holds.
            isError(itmItemTypes);
            for (int i = 0; i < itmItemTypes.getItemCount(); i++)
            {
                Item itmItemType = itmItemTypes.getItemByIndex(i);
                lstNonVersionableItemTypes.Add(itmItemType.getProperty("name", ""));
            }
            return lstNonVersionableItemTypes;
        }

        bool createConnection()
        {
            bool bIsExceptionRaised;
            do
            {
                try
                {
                    bIsExceptionRaised = false;
                    CloseConnection();

                    _connHTTP = IomFactory.CreateHttpServerConnection(_sArasInnovatorURL, _sArasInnovatorDB, _sLogin, _sPassword);
                    _connHTTP.ReadWriteTimeout = ConnectionTimeout;
                    _connHTTP.Timeout = ConnectionTimeout;

                    // _inn is set before Login is called, so it already refers to the new
                    // connection while the login is still being checked.
                    _inn = IomFactory.CreateInnovator(_connHTTP);

                    Item itm = _connHTTP.Login();
                    if (isError(itm))
                    {
                        bIsExceptionRaised = true;
                        writeLogMsg(string.Format(_sConnectionError, itm.getErrorString()));
                        Thread.Sleep(_iReconnectInterval);
                    }
                }
                catch (System.Net.WebException webException)
                {
                    bIsExceptionRaised = true;
                    writeLogMsg(webException);
                    Thread.Sleep(_iReconnectInterval);
                }
            }
            while (bIsExceptionRaised);
            return true;
        }

        bool isError(Item item, bool bLogError = true)
        {
            if (item.isError() && item.getErrorCode() != _sNoItemsFoundFaultCode)
            {
                if (bLogError)
                {
                    writeLogMsg(item);
                }
                return true;
            }
            return false;
        }

        bool isConnectionError(Item item)
        {
            if (isError(item) && item.getErrorCode() == _sHttpServerConnectionFaultCode)
            {
                return true;
            }
            return false;
        }

        Item applyItem(Item item)
        {
            Item itmResult = item;
            bool bIsExceptionRaised;
            do
            {
                try
                {
                    // The result is reset to the request on each pass so a retry never applies a
                    // previous fault item.
                    itmResult = item;
                    itmResult = itmResult.apply();
                    bIsExceptionRaised = isConnectionError(itmResult);
                }
                catch (System.Net.WebException webException)
                {
                    bIsExceptionRaised = true;
                    writeLogMsg(webException);
                }
                if (bIsExceptionRaised)
                {
                    createConnection();
                    Thread.Sleep(_iReconnectInterval);
                }
            }
            while (bIsExceptionRaised);
            return itmResult;
        }

        private enum ApplyItemActions
        {
            Edit,
            Delete
        };

        Item applyItem(Item item, ApplyItemActions action)
        {
            Item itmResult = item;
            bool bIsExceptionRaised;
            do
            {
                try
                {
                    itmResult = item;
                    if (Equals(action, ApplyItemActions.Edit))
                    {
                        if (itmResult.getLockStatus() == 0)
                        {
                            itmResult = itmResult.apply("edit");
                        }
                        if (itmResult.getLockStatus() == 1)
                        {
                            itmResult = itmResult.apply("update");
                        }
                    }
                    if (Equals(action, ApplyItemActions.Delete))
                    {
                        itmResult = itmResult.apply("delete");
                    }

                    bIsExceptionRaised = isConnectionError(itmResult);
                }
                catch (System.Net.WebException webException)
                {
                    bIsExceptionRaised = true;
                    writeLogMsg(webException);
                }
                if (bIsExceptionRaised)
                {
                    createConnection();
                    Thread.Sleep(_iReconnectInterval);
                }
            }
            while (bIsExceptionRaised);
            return itmResult;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        Item applyMethod(string sMethodName, string sXmlParams)
        {
            bool bIsExceptionRaised;
            do
            {
                try
                {
                    Item result = inn.applyMethod(sMethodName, sXmlParams);
                    bIsExceptionRaised = isConnectionError(result);
                    if (!bIsExceptionRaised)
                    {
                        return result;
                    }
                }
                catch (System.Net.WebException webException)
                {
                    bIsExceptionRaised = true;
                    writeLogMsg(webException);
                }
                if (bIsExceptionRaised)
                {
                    createConnection();
                    Thread.Sleep(_iReconnectInterval);
                }
            }
            while (bIsExceptionRaised);
            return null;
        }

        public string dateTimeToNeutralString(DateTime? value, string defaultValue = "")
        {
            if (value != null)
            {
                try
                {
                    var dt = ((DateTime)value).AddMinutes(i18context.GetCorporateToLocalOffset());
                    return i18context.ConvertToNeutral(dt.ToString(ArasDateTimePattern), "date", ArasDateTimePattern);
                }
                catch (Exception ex)
                {
                    writeLogMsg(ex);
                }
            }
            return defaultValue;
        }

        void writeLogMsg(string sMessage, [CallerMemberName] string sMethodName = "")
        {
            // Frame 1 is the method that called writeLogMsg, so the class logged is the caller's,
            // while CallerMemberName supplies its method name.
            string sClassName = new StackFrame(1).GetMethod().ReflectedType.ToString();
            _logger.DynamicInvoke(sMessage, sMethodName, sClassName);
        }

        void writeLogMsg(Item item, [CallerMemberName]string sMethodName = "", [CallerLineNumber] int iLineNumber = 0)
        {
            string sClassName = new StackFrame(1).GetMethod().ReflectedType.ToString();
            // The XML is cut to at most 512 characters. A 2000-character error item logs only its
            // first 512.
            int iSubstringLength = (item.dom.OuterXml.Length > _iErrorItemMaxLength ? _iErrorItemMaxLength : item.dom.OuterXml.Length);
            _logger.DynamicInvoke(string.Format(ErrorItemPattern, item.getErrorDetail(), item.getErrorSource(), item.dom.OuterXml.Substring(0, iSubstringLength)), sMethodName, sClassName);
        }

        void writeLogMsg(Exception exception, [CallerMemberName]string sMethodName = "", [CallerLineNumber] int iLineNumber = 0)
        {
            string sClassName = new StackFrame(1).GetMethod().ReflectedType.ToString();
            // Only the exception's Message, Source, Data, InnerException and StackTrace are
            // formatted into the text. The exception object itself is not passed to the logger.
            _logger.DynamicInvoke(string.Format(ExceptionPattern, exception.Message, iLineNumber, exception.Source, exception.Data, exception.InnerException, exception.StackTrace),
                sMethodName, sClassName);
        }

        public List<ItemTypeConfiguration> LoadConfigurations()
        {
            List<ItemTypeConfiguration> lstItemTypes = new List<ItemTypeConfiguration>();
            bool isFileTypeConfiguration = false;
            Item itmConfigurations = inn.newItem("ES_IndexedConfiguration", "get");
            Item itmItemType = inn.newItem("ItemType", "get");
            Item itmConfigurationType = inn.newItem("ES_IndexedConfigurationType", "get");
            Item itmConfigurationIndexedType = inn.newItem("ES_IndexedType", "get");
            Item itmIndexedType = inn.newItem("ItemType", "get");
            Item itmIndexedProperties = inn.newItem("ES_IndexedProperty", "get");
            Item itmIndexedFile = inn.newItem("ES_IndexedFile", "get");
            itmConfigurations.setAttribute("select", "id,root_type,name,reset_on");
            itmItemType.setAttribute("select", "id,name");
            itmConfigurationType.setAttribute("select", "id,related_id");
            itmConfigurationIndexedType.setAttribute("select", "id,indexed_type");
            itmIndexedType.setAttribute("select", "id,name");
            itmIndexedProperties.setAttribute("select", "id,property_name,is_search,is_facet,is_ui,is_store_only");
            itmIndexedFile.setAttribute("select", "id, extensions");
            itmConfigurationIndexedType.setPropertyItem("indexed_type", itmIndexedType);
            itmConfigurationIndexedType.addRelationship(itmIndexedProperties);
            itmConfigurationType.setPropertyItem("related_id", itmConfigurationIndexedType);
            itmConfigurations.addRelationship(itmConfigurationType);
            itmConfigurations.addRelationship(itmIndexedFile);
            itmConfigurations.setPropertyItem("root_type", itmItemType);
            itmConfigurations = applyItem(itmConfigurations);

            List<string> allFileExtensions = new List<string>();
            string typesTemplate = "Types:";
            // Reads the parameters of every ESFileCrawler crawler to gather the extensions that
            // may be indexed at all.
            var crawlerItem = inn.newItem("ES_Crawler", "get");
            crawlerItem.setAttribute("select", "crawler_parameters");
            crawlerItem.setProperty("crawler_type", "ESFileCrawler");
            var crawlerItems = applyItem(crawlerItem);
            if (!isError(crawlerItems))
                for (int i = 0; i < crawlerItems.getItemCount(); i++)
                {
                    var crawler = crawlerItems.getItemByIndex(i);
                    // Takes the first ';' segment containing "Types:", strips that marker and
                    // splits on commas. "Path:x;Types: pdf, docx" gives " pdf" and " docx", which
                    // are trimmed and de-duplicated below.
                    var parameters = crawler.getProperty("crawler_parameters", string.Empty)?.Split(';')?.
                        FirstOrDefault(s => s.Contains(typesTemplate))?.Replace(typesTemplate, string.Empty)?.Split(',')?.ToList();
                    if (parameters != null)
                        foreach (var parameter in parameters)
                        {
                            if (!allFileExtensions.Contains(parameter.Trim()))
                                allFileExtensions.Add(parameter.Trim());
                        }
                }


            

            if (!isError(itmConfigurations))
            {
                for (int i = 0; i < itmConfigurations.getItemCount(); i++)
                {
                    Item itmConfiguration = itmConfigurations.getItemByIndex(i);
                    for (int j = 0; j < itmConfiguration.getItemCount(); j++)
                    {
                        // Only the configuration types under this configuration are passed on, so
                        // each configuration's root is matched against its own types.
                        var types = itmConfiguration.getItemByIndex(j).getItemsByXPath("Relationships/Item[@type='ES_IndexedConfigurationType']");
                        List<ItemTypeConfiguration> lstItems = loadIndexedTypes(types, itmConfiguration.getProperty("root_type", ""));
                        // The root is the entry whose indexed ItemType id equals the
                        // configuration's root_type. Every other entry becomes a child of it.
                        ItemTypeConfiguration rootType = lstItems.Find(
                            delegate (ItemTypeConfiguration configuration)
                            {
                                return configuration.IsRoot;
                            });
                        List<ItemTypeConfiguration> childTypes = lstItems.FindAll(
                            delegate (ItemTypeConfiguration configuration)
                            {
                                return !(configuration.IsRoot);
                            });
                        if (rootType != null)
                        {
                            //Reset on date time
                            string sResetOn = itmConfiguration.getProperty("reset_on", "");
                            // An empty reset_on leaves ResetOn unchanged.
                            if (!string.IsNullOrEmpty(sResetOn))
                            {
                                // The converted string ends in Z, so Parse reads it as UTC and
                                // returns local time, and ToUniversalTime returns it to UTC.
                                rootType.ResetOn = DateTime.Parse(i18context.ConvertNeutralToUtcDateTime(sResetOn, ArasUTCDateTimePattern)).ToUniversalTime();
                            }

                            for (int k = 0; k < childTypes.Count; k++)
                            {
                                rootType.IndexedTypes.Add(childTypes[k]);
                            }
                        }
                             
                        var indexedFiles = itmConfiguration.getItemByIndex(j).getItemsByXPath("Relationships/Item[@type='ES_IndexedFile']");
                        // Only the first ES_IndexedFile row of a configuration is used for its
                        // extension list.
                        if (indexedFiles.getItemCount() > 0)
                        {
                            //Indexed files exist
                            var extensions = indexedFiles.getItemByIndex(0).getProperty("extensions", string.Empty);
                            if (rootType != null)
                            {
                                rootType.IndexedTypes.Add(ItemTypeConfiguration.FileTypeConfiguration());
                                List<string> fileExtension = new List<string>();
                                // No extensions means every crawler extension applies, and the
                                // crawler list itself is shared. Otherwise only listed extensions
                                // that a crawler also knows are kept: "pdf, txt" against crawler
                                // types [pdf, docx] gives [pdf].
                                if (string.IsNullOrWhiteSpace(extensions))
                                    fileExtension = allFileExtensions;
                                else
                                {
                                    var extArray = extensions.Split(',');
                                    foreach (var ext in extArray)
                                        if (allFileExtensions.Contains(ext.Trim()))
                                            fileExtension.Add(ext.Trim());
                                }
                                rootType.SetFileExtensions(fileExtension);
                            }
                            // The flag is set even when no root was found, so the standalone File
                            // configuration is still added at the end.
                            isFileTypeConfiguration = true;
                        }
                        // The root and its children are also added to the flat result, so each
                        // child appears both here and inside the root's IndexedTypes.
                        lstItemTypes.AddRange(lstItems);
                    }
                }
            }
            if (isFileTypeConfiguration)
            {
                // Added once, however many configurations index files.
                lstItemTypes.Add(ItemTypeConfiguration.FileTypeConfiguration());
            }
            return lstItemTypes;
        }

        List<ItemTypeConfiguration> loadIndexedTypes(Item indexedConfigurationTypeItems, string sRootTypeId)
        {
            List<ItemTypeConfiguration> lstItemTypes = new List<ItemTypeConfiguration>();
            for (int i = 0; i < indexedConfigurationTypeItems.getItemCount(); i++)
            {
                Item itmIndexedConfigurationType = indexedConfigurationTypeItems.getItemByIndex(i);
                Item itmIndexedType = itmIndexedConfigurationType.getPropertyItem("related_id");
                Item itmItemType = itmIndexedType.getPropertyItem("indexed_type");
                string sItemTypeId = itmItemType.getID();
                ItemTypeConfiguration itemTypeConfiguration = new ItemTypeConfiguration(itmItemType.getID(), itmItemType.getProperty("name"),
                    string.Equals(itmIndexedConfigurationType.getRelatedItem().getProperty("indexed_type", ""), sRootTypeId));
                Item itmIndexedProperties = itmIndexedType.getRelationships("ES_IndexedProperty");
                int iIndexedPropertiesCount = itmIndexedProperties.getItemCount();
                StringBuilder sbPropertyNames = new StringBuilder();
                for (int j = 0; j < iIndexedPropertiesCount; j++)
                {
                    // Produces 'a','b', with quotes doubled. TrimEnd below removes the final
                    // comma.
                    sbPropertyNames.AppendFormat("'{0}',", itmIndexedProperties.getItemByIndex(j).getProperty("property_name", string.Empty).Replace("'", "''"));
                }
                Item itmProperties = inn.newItem("Property", "get");
                itmProperties.setAttribute("select", "id,name,data_type,data_source");
                itmProperties.setProperty("source_id", sItemTypeId);
                itmProperties.setAttribute("where", string.Format(_sPropertyPattern, sbPropertyNames.ToString().TrimEnd(',')));
                // With no indexed properties the request is never applied. The unapplied item is
                // not a fault, so the type is still added below, just with no properties.
                if (iIndexedPropertiesCount > 0)
                {
                    itmProperties = applyItem(itmProperties);
                }

                // If the Property query faults, the whole type is left out of the result, not only
                // its properties.
                if (!isError(itmProperties))
                {
                    for (int j = 0; j < iIndexedPropertiesCount; j++)
                    {
                        Item itmIndexedProperty = itmIndexedProperties.getItemByIndex(j);
                        Item itmProperty = itmProperties.getItemsByXPath(string.Format(_sPropertyXPathPattern, Item.XPathResultItem, itmIndexedProperty.getProperty("property_name")));
                        // An indexed property is used only when exactly one Property of that name
                        // exists on the ItemType. Names with no definition are silently skipped.
                        if (itmProperty.getItemCount() == 1)
                        {
                            PropertyConfiguration prop = loadIndexedProperty(itmIndexedProperty, itmProperty, sItemTypeId);
                            if (prop != null)
                            {
                                itemTypeConfiguration.Properties.Add(prop);
                            }
                        }
                    }
                    lstItemTypes.Add(itemTypeConfiguration);
                }
            }
            return lstItemTypes;
        }

        PropertyConfiguration loadIndexedProperty(Item indexedPropertyItem, Item propertyItem, string itemTypeId)
        {
            PropertyConfiguration prop = null;
            if (!isError(propertyItem))
            {
                prop = new PropertyConfiguration(
                   indexedPropertyItem.getProperty("property_name"),
                   propertyItem.getProperty("data_type"),
                   Convert.ToBoolean(Convert.ToInt32(indexedPropertyItem.getProperty("is_search"))),
                   Convert.ToBoolean(Convert.ToInt32(indexedPropertyItem.getProperty("is_facet"))),
                   Convert.ToBoolean(Convert.ToInt32(indexedPropertyItem.getProperty("is_ui"))),
                   Convert.ToBoolean(Convert.ToInt32(indexedPropertyItem.getProperty("is_store_only"))),
                   String.Equals(propertyItem.getProperty("data_type"), "Item", StringComparison.OrdinalIgnoreCase),
                   String.Equals(propertyItem.getProperty("data_type"), "ml_string", StringComparison.OrdinalIgnoreCase),
                   propertyItem.getPropertyAttribute("data_source", "name", ""));
            }
            return prop;
        }

        Item getRealItems(string sItemTypeName, string sIds, List<string> lstVaults, string sSelectCondition = "*")
        {
            Item itmRealItems = inn.newItem(sItemTypeName, "get");
            itmRealItems.setAttribute("language", "*");
            itmRealItems.setAttribute("select", sSelectCondition);
            //For file item types
            if (IsFileType(sItemTypeName))
            {
                itmRealItems.setProperty("id", sIds);
                itmRealItems.setPropertyCondition("id", "in");
                Item itmLocated = inn.newItem("Located", "get");
                itmLocated.setAttribute("select", "related_id");
                Item itmVault = inn.newItem("Vault", "get");
                itmVault.setAttribute("select", "id");
                if (!("*" == lstVaults.First()))
                {
                    itmVault.setProperty("id", string.Join(",", lstVaults));
                    itmVault.setPropertyCondition("id", "in");
                }
                itmLocated.setRelatedItem(itmVault);
                itmRealItems.addRelationship(itmLocated);
            }
            //For all other ItemTypes
            else
            {
                itmRealItems.setAttribute("idlist", sIds);
            }
            itmRealItems = applyItem(itmRealItems);
            // A fault is logged here and the fault item is still returned to the caller.
            isError(itmRealItems);

            return itmRealItems;
        }

        List<string> getLanguages()
        {
            List<string> lstLanguages = new List<string>();
            Item itmLanguages = inn.newItem("Language", "get");
            itmLanguages = applyItem(itmLanguages);
            if (!isError(itmLanguages))
            {
                for (int i = 0; i < itmLanguages.getItemCount(); i++)
                {
                    Item itmLanguage = itmLanguages.getItemByIndex(i);
                    lstLanguages.Add(itmLanguage.getProperty("code", ""));
                }
            }
            return lstLanguages;
        }

        Dictionary<string, string> getFileTypes()
        {
            var dictFileTypes = new Dictionary<string, string>();
            var items = inn.newItem("FileType", "get");
            items.setAttribute("select", "id, extension");
            items = applyItem(items);
            if (!isError(items))
            {
                for (int index = 0; index < items.getItemCount(); index++)
                {
                    var item = items.getItemByIndex(index);
                    foreach (var extension in item.getProperty("extension", string.Empty).Split(','))
                    {
                        dictFileTypes[extension] = item.getID();
                    }
                }
            }
            return dictFileTypes;
        }

        public string GetVariableValue(string sName)
        {
            Item itmVariable = inn.newItem("Variable", "get");
            itmVariable.setProperty("name", sName);
            itmVariable = applyItem(itmVariable);
            if (itmVariable.getItemCount() > 1 || isError(itmVariable, false))
            {
                writeLogMsg(itmVariable);
                return string.Empty;
            }
            return itmVariable.getProperty("value", "");
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public List<Document> GetItemsToLoad(List<IndexedQueueRecord> queueRecords, ItemTypeConfiguration configuration, bool bIsRoot, List<string> lstVaults)
        {
            var resultLst = new List<Document>();
            try
            {
                if (queueRecords.Count <= 0)
                {
                    return resultLst;
                }

                List<string> ids = new List<string>();
                for (int j = 0; j < queueRecords.Count; j++)
                {
                    ids.Add(queueRecords[j].IndexedId);
                }

                // The configured property names become the select list of the fetch below.
                var sbCommaSeparatedPropertyNames = new StringBuilder();
                foreach (var property in configuration.Properties)
                {
                    sbCommaSeparatedPropertyNames.Append(property.sName);
                    sbCommaSeparatedPropertyNames.Append(",");
                }

                Dictionary<string, string> uris = new Dictionary<string, string>();
                // URLs are requested before the item fetch and looked up by id below. Ids missing
                // from the map get an empty path.
                if (IsFileType(configuration.IndexedTypeName))
                {
                    writeLogMsg(string.Format("Started getting url(s) for {0} item(s) from Aras.", ids.Count));
                    uris = getFileUrls(ids);
                    writeLogMsg(string.Format("Received {0} url(s) from Aras.", uris.Count));
                }

                var realItems = getRealItems(configuration.IndexedTypeName, string.Join(",", ids), lstVaults, sbCommaSeparatedPropertyNames.ToString().TrimEnd(','));
                int realItemsCount = realItems.getItemCount();
                for (int i = 0; i < realItemsCount; i++)
                {
                    Item itmRealItem = realItems.getItemByIndex(i);
                    string id = itmRealItem.getID();
                    // Items are matched back to the first record with the same IndexedId. Server
                    // items with no matching record produce no document.
                    IndexedQueueRecord record = queueRecords.Find(
                        delegate (IndexedQueueRecord x)
                        {
                            return x.IndexedId == id;
                        }
                    );
                    if (record != null)
                    {
                        var document = new Document(id, record.RootId,
                            record.Id, record.IndexedType, record.RootType);
                        if (IsFileType(configuration.IndexedTypeName))
                        {
                            document.sFileName = itmRealItem.getProperty("filename", string.Empty);
                            // The vault is the related id of the first relationship, the Located
                            // row requested in getRealItems.
                            document.sVaultId = itmRealItem.getRelationships()?.getItemByIndex(0)?.getRelatedItemID();
                            document.sFilePath = uris.ContainsKey(id) ? uris[id] : "";
                            string sFilename_ShortName = Utils.MapFieldName("filename_short", "String", true);
                            // Only the last extension is dropped: "report.final.pdf" gives
                            // "report.final".
                            document.AddProperty(sFilename_ShortName, Path.GetFileNameWithoutExtension(document.sFileName));
                        }

                        document.AddProperty("aes_doc_type", configuration.IndexedTypeName);
                        document.AddProperty("aes_root", bIsRoot);
                        if (record.OperationType.Equals(IndexedQueueRecord.OperationTypes.Add))
                        {
                            document.AddProperty("aes_root_types", document.sRootType);
                        }
                        foreach (var property in configuration.Properties)
                        {
                            // The id property is never copied as a field, since the Document
                            // already carries the id.
                            if (!string.Equals(property.sName, "id"))
                            {
                                if (!property.bIsMLString)
                                    foreach (var fieldWithValue in getProperty(itmRealItem, property))
                                        document.AddProperty(fieldWithValue.Key, fieldWithValue.Value);
                                else
                                    foreach (var lang in _lstLanguages)
                                        foreach (var fieldWithValue in getProperty(itmRealItem, property, lang))
                                            document.AddProperty(fieldWithValue.Key, fieldWithValue.Value);
                            }
                        }

                        resultLst.Add(document);

                        // The index counts fetched items, not documents built, so a progress
                        // message can be skipped or repeated when records are missing.
                        if ((i != 0) && (i % _iQueuePaging == 0))
                        {
                            writeLogMsg(string.Format("Get {0} {1} items from {2}.", i, configuration.IndexedTypeName, queueRecords.Count));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                writeLogMsg(exception);
            }
            return resultLst;
        }

        private string convertFieldValue(string fieldValue, string type)
        {
            Helper.ThrowIfNull(fieldValue, nameof(fieldValue));
            Helper.ThrowIfNull(type, nameof(type));
            if (type.Equals("date", StringComparison.OrdinalIgnoreCase))
            {
                return i18context.ConvertNeutralToUtcDateTime(fieldValue, ArasUTCDateTimePattern);
            }
            return fieldValue;
        }

        Dictionary<string, string> getProperty(Item realItem, PropertyConfiguration prop, string sLanguage = "")
        {
            var resultKeyValue = new Dictionary<string, string>();
            // English and the no-language case share the plain field name, while any other
            // language gets a suffix. With "fr", name is mapped as "name_fr".
            string langSuffix = string.Equals("en", sLanguage) || string.IsNullOrEmpty(sLanguage) ? string.Empty : $"_{sLanguage}";
            string sFieldValue = string.Empty;
            if (string.IsNullOrEmpty(sLanguage))
                sFieldValue = realItem.getProperty(prop.sName, "");
            else
                sFieldValue = realItem.getProperty(prop.sName, "", sLanguage);
            if (string.IsNullOrEmpty(sFieldValue))
            {
                return resultKeyValue;
            }
            string sTempFieldName = Utils.MapFieldName(prop.sName + langSuffix, prop.sType, prop.bIsSearch);
            resultKeyValue[sTempFieldName] = convertFieldValue(sFieldValue, prop.sType);
            if (Utils.IsDuplicatedFieldNeeded(prop.sType, prop.bIsFacet, prop.bIsSearch))
            {
                string sFacetFieldName = Utils.MapFieldName(prop.sName + langSuffix, prop.sType, false);
                resultKeyValue[sFacetFieldName] = convertFieldValue(sFieldValue, prop.sType);
            }

            if (prop.bAddKeyedName)
            {
                // The value is an id here, and converting with type "string" returns it unchanged.
                string sType = "string";
                string sId = convertFieldValue(sFieldValue, sType);
                string sKeyedName = string.Empty;
                // The cache is consulted before the server. A failed lookup caches an empty
                // string, so that id is not requested again and gets no keyed-name field.
                if (!_dictKeyedNames.ContainsKey(sId))
                {
                    Item itmKeyedName = inn.newItem(prop.sSourceItemType, "get");
                    itmKeyedName.setAttribute("select", "keyed_name");
                    itmKeyedName.setID(sId);
                    itmKeyedName = applyItem(itmKeyedName);
                    if (isError(itmKeyedName, false) || itmKeyedName.getItemCount() != 1)
                    {
                        writeLogMsg(itmKeyedName);
                    }
                    _dictKeyedNames[sId] = itmKeyedName.getProperty("keyed_name", "");
                }
                _dictKeyedNames.TryGetValue(sId, out sKeyedName);
                if (!string.IsNullOrEmpty(sKeyedName))
                {
                    // The keyed-name field is mapped with the source property's type and search
                    // flag, not as a plain string.
                    sTempFieldName = Utils.MapFieldName(prop.sName + langSuffix + "_keyed_name", prop.sType, prop.bIsSearch);
                    resultKeyValue[sTempFieldName] = convertFieldValue(sKeyedName, sType);
                }
            }

            return resultKeyValue;
        }


        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "obj")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public List<string> GetOldDocProperties(object obj)
        {
            var queryResult = (Item)obj;
            List<string> lstProperties = new List<string>();
            Item itmProperties = queryResult.getItemsByXPath("Relationships/Item[@type='ResultItem']/Relationships/Item[@type='Property']");
            for (int i = 0; i < itmProperties.getItemCount(); i++)
            {
                lstProperties.Add(itmProperties.getItemByIndex(i).getProperty("name", ""));
            }
            return lstProperties;
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "obj")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "lstProperties")]
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public List<Document> GetDocPropValues(object obj)
        {
            var queryResult = (Item)obj;
            Item itmResultDocs = queryResult.getItemsByXPath("Relationships/Item[@type='ResultItem']");
            List<Document> lstResult = new List<Document>();
            for (int i = 0; i < itmResultDocs.getItemCount(); i++)
            {
                Item itmResultDoc = itmResultDocs.getItemByIndex(i);
                string id = itmResultDoc.getItemsByXPath("Relationships/Item[@type='Property' and name='id']").getProperty("value", "");
                if (!string.IsNullOrEmpty(id))
                {
                    Document objCurrentDocument = new Document(id, string.Empty, string.Empty, "", "");
                    Item itmProperties = itmResultDoc.getItemsByXPath("Relationships/Item[@type='Property' and name!='id']");
                    for (int j = 0; j < itmProperties.getItemCount(); j++)
                    {
                        Item itmProperty = itmProperties.getItemByIndex(j);
                        string sPropertyName = itmProperty.getProperty("name", "");
                        if (string.Equals(itmProperty.getProperty("value_type", ""), "array"))
                        {
                            Item itmSubProperties = itmProperty.getItemsByXPath("Relationships/Item[@type='Property']");
                            for (int k = 0; k < itmSubProperties.getItemCount(); k++)
                            {
                                objCurrentDocument.AddProperty(sPropertyName, itmSubProperties.getItemByIndex(k).getProperty("value", ""));
                            }
                        }
                        else
                        {
                            objCurrentDocument.AddProperty(sPropertyName, itmProperty.getProperty("value", ""));
                        }
                    }
                    lstResult.Add(objCurrentDocument);
                }
            }
            return lstResult;
        }

        public static List<FileProcessor> GetFileProcessorsFromItem(object queryResult)
        {
            Item itmResult = ((Item)queryResult).getItemsByXPath("Relationships/Item[@type='FileProcessor']");
            List<FileProcessor> lstResult = new List<FileProcessor>();
            for (int i = 0; i < itmResult.getItemCount(); i++)
            {
                Item itmItem = itmResult.getItemByIndex(i);

                string id = itmItem.getProperty("id", "");
                string host = itmItem.getProperty("host", "");
                string port = itmItem.getProperty("port", "");
                string sVaultId = itmItem.getProperty("vault_id", "");

                int iInstancePower;
                if (!Int32.TryParse(itmItem.getProperty("instance_power", ""), out iInstancePower))
                {
                    iInstancePower = 0;
                }

                long lLastUpdate;
                if (!Int64.TryParse(itmItem.getProperty("timestamp", ""), out lLastUpdate))
                {
                    lLastUpdate = 0;
                }
                if (!(string.IsNullOrEmpty(id) || string.IsNullOrEmpty(host) || string.IsNullOrEmpty(port) || string.IsNullOrEmpty(sVaultId)))
                {
                    lstResult.Add(new FileProcessor(id, host, port, sVaultId, iInstancePower, lLastUpdate));
                }
            }
            return lstResult;
        }

        public static Dictionary<string, int> GetUsersFromItem(object resultItem, string propertyName)
        {
            Item itmResult = ((Item)resultItem).getItemsByXPath("Relationships/Item[@type='ResultItem']");
            Dictionary<string, int> result = new Dictionary<string, int>();
            for (int i = 0; i < itmResult.getItemCount(); i++)
            {
                Item itmItem = itmResult.getItemByIndex(i);

                string id = itmItem.getItemsByXPath("Relationships/Item[@type='Property' and name='id']").getProperty("value", "");
                int iCode = Helper.StringToInt32(itmItem.getItemsByXPath(string.Format("Relationships/Item[@type='Property' and name='{0}']", propertyName))
                    .getProperty("value", ""), -1);
                if (!(string.IsNullOrEmpty(id) || iCode < 0))
                {
                    result.Add(id, iCode);
                }
            }
            return result;
        }

        Dictionary<string, string> getFileUrls(List<string> fileItemsIds)
        {
            var dictFilesUrls = new Dictionary<string, string>();
            try
            {
                var uris = inn.getFileUrls(new ArrayList(fileItemsIds), UrlType.SecurityToken).Cast<string>().ToList();
                if (fileItemsIds.Count != uris.Count)
                {
                    throw new InvalidOperationException(string.Format("Requested {0} url(s) but received {1}.", fileItemsIds.Count, uris.Count));
                }
                for (int index = 0; index < fileItemsIds.Count; index++)
                {
                    string id = fileItemsIds[index];
                    string uri = uris[index];
                    if (!dictFilesUrls.ContainsKey(id))
                    {
                        dictFilesUrls.Add(id, uri);
                    }
                }
            }
            catch (Exception exception)
            {
                writeLogMsg(exception);
            }
            return dictFilesUrls;
        }

        public string GetVaultId(string sVaultName)
        {
            string vaultId = string.Empty;
            Item itmVault = inn.newItem("Vault", "get");
            itmVault.setProperty("name", sVaultName);
            itmVault = applyItem(itmVault);
            if (!itmVault.isError())
            {
                vaultId = itmVault.getID();
            }
            return vaultId;
        }



        public void UpdateAgentState(string agentId)
        {
            try
            {
                if (string.IsNullOrEmpty(agentId))
                {
                    return;
                }

                Item agent = inn.newItem("ES_Agent", "get");
                agent.setID(agentId);
                agent.setAttribute("doGetItem", "0");

                Item agentState = inn.newItem("ES_AgentState", "get");
                agentState.setAttribute("select", "id");
                agent.addRelationship(agentState);

                agent = applyItem(agent);
                if (isError(agent, false) || agent.getItemCount() != 1)
                {
                    writeLogMsg(agent);
                    return;
                }
                // The state items are taken from under this agent's own result node in the
                // response.
                agentState = agent.getItemsByXPath(string.Format("//Result/Item[@id='{0}']/Relationships/Item", agent.getID()));
                if (agentState.getItemCount() == 0)
                {
                    agentState = inn.newItem("ES_AgentState", "add");
                    agentState.setProperty("source_id", agent.getID());
                    agentState.setAttribute("doGetItem", "0");
                    agentState = applyItem(agentState);
                    isError(agentState);
                }
                else if (agentState.getItemCount() == 1)
                {
                    // DateTime.Now is local time, and dateTimeToNeutralString adds the corporate
                    // offset before converting it.
                    agentState.setProperty("last_update", dateTimeToNeutralString(DateTime.Now));
                    agentState.setAttribute("doGetItem", "0");
                    agentState = applyItem(agentState, ApplyItemActions.Edit);
                    isError(agentState);
                }
            }
            catch (Exception ex)
            {
                writeLogMsg(ex);
            }
        }

        public List<ScenarioElement> GetAgentScenarios(string agentId)
        {
            var result = new List<ScenarioElement>();

            Item crawlers = inn.newItem("ES_Crawler", "get");
            crawlers.setAttribute("select", "crawler_type, crawler_state, crawler_period, crawler_threads, crawler_parameters, crawler_paging, crawler_agent");
            Item crawlerState = inn.newItem("ES_CrawlerState", "get");
            crawlerState.setAttribute("select", "current_action, next_action, errors, currently_processed, total_to_process, ca_start, ca_finish, last_update, is_iteration_finished");
            crawlers.addRelationship(crawlerState);
            crawlers.setProperty("crawler_state", "Active");
            crawlers.setProperty("crawler_agent", agentId);
            crawlers = applyItem(crawlers);

            if (!isError(crawlers))
            {
                for (int i = 0; i < crawlers.getItemCount(); i++)
                {
                    Item crawler = crawlers.getItemByIndex(i);
                    ScenarioElement scenario = new ScenarioElement();
                    scenario.Id = crawler.getID();
                    scenario.sRuntimeName = crawler.getProperty("crawler_type", "");
                    scenario.iPeriod = Helper.StringToInt32(crawler.getProperty("crawler_period"), 300);
                    scenario.iThreads = Helper.StringToInt32(crawler.getProperty("crawler_threads"), 1);
                    scenario.iPaging = Helper.StringToInt32(crawler.getProperty("crawler_paging"), 100);
                    scenario.sParameters = crawler.getProperty("crawler_parameters", "");

                    crawlerState = crawler.getItemsByXPath(string.Format("//Result/Item[@id='{0}']/Relationships/Item", crawler.getID()));
                    if (crawlerState.getItemCount() == 0)
                    {
                        crawlerState = inn.newItem("ES_CrawlerState", "add");
                        crawlerState.setProperty("source_id", crawler.getID());
                        crawlerState = applyItem(crawlerState);
                        isError(crawlerState);
                    }

                    scenario.sCurrentAction = crawlerState.getProperty("current_action", "");
                    scenario.sNextAction = crawlerState.getProperty("next_action", "");
                    // A whitespace-only next action is normalized to empty.
                    scenario.sNextAction = string.IsNullOrWhiteSpace(scenario.sNextAction) ? string.Empty : scenario.sNextAction;
                    scenario.sErrors = crawlerState.getProperty("errors", "");
                    scenario.iCurrentlyProcessed = Helper.StringToInt32(crawlerState.getProperty("currently_processed"), 0);
                    scenario.iTotalToProcess = Helper.StringToInt32(crawlerState.getProperty("total_to_process"), 0);
                    scenario.bIsIterationFinished = Convert.ToBoolean(Helper.StringToInt32(crawlerState.getProperty("is_iteration_finished"), 0));
                    string sStartTime = crawlerState.getProperty("ca_start", "");
                    string sEndTime = crawlerState.getProperty("ca_finish", "");
                    // Start and end times are parsed with the current culture and keep their
                    // default when empty.
                    if (!string.IsNullOrEmpty(sStartTime))
                    {
                        scenario.dtStartTime = DateTime.Parse(sStartTime);
                    }
                    if (!string.IsNullOrEmpty(sEndTime))
                    {
                        scenario.dtEndTime = DateTime.Parse(sEndTime);
                    }
                    scenario.sAssemblyName = "BrivaRen";
                    result.Add(scenario);
                }
            }
            else
            {
                writeLogMsg(crawlers);
            }

            return result;
        }

        static string ConvertBoolToArasValue(bool value)
        {
            return Convert.ToInt32(value).ToString();
        }

        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "sId")]
        public bool ImmediatelyUpdateCrawlerState(string sId, string sCurrentAction, string sNextAction,
            DateTime? dtStartTime, DateTime? dtEndTime, bool bIsIterationFinished, bool bResetProcessed, bool hasErrors)
        {
            try
            {
                Item itmCrawlerState = inn.newItem("ES_CrawlerState", "get");
                itmCrawlerState.setAttribute("select", "id");
                itmCrawlerState.setProperty("source_id", sId);
                itmCrawlerState = applyItem(itmCrawlerState);
                if (isError(itmCrawlerState) || itmCrawlerState.getItemCount() != 1)
                {
                    return false;
                }
                itmCrawlerState.setProperty("current_action", sCurrentAction);
                itmCrawlerState.setProperty("next_action", sNextAction);
                itmCrawlerState.setProperty("ca_start", dateTimeToNeutralString(dtStartTime));
                itmCrawlerState.setProperty("ca_finish", dateTimeToNeutralString(dtEndTime));
                itmCrawlerState.setProperty("is_iteration_finished", ConvertBoolToArasValue(bIsIterationFinished));
                itmCrawlerState.setProperty("has_errors", ConvertBoolToArasValue(hasErrors));
                itmCrawlerState.setAttribute("doGetItem", "0");
                if (bResetProcessed)
                {
                    itmCrawlerState.setProperty("total_to_process", "0");
                    itmCrawlerState.setProperty("currently_processed", "0");
                }
                itmCrawlerState = applyItem(itmCrawlerState, ApplyItemActions.Edit);
                if (isError(itmCrawlerState))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                writeLogMsg(ex);
                return false;
            }
            return true;
        }

        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "sId")]
        public bool ImmediatelyUpdateCrawlerState(string sId, string sCurrentAction, string sNextAction)
        {
            Item itmCrawlerState = inn.newItem("ES_CrawlerState", "get");
            itmCrawlerState.setAttribute("select", "id");
            itmCrawlerState.setProperty("source_id", sId);
            itmCrawlerState = applyItem(itmCrawlerState);
            if (isError(itmCrawlerState) || itmCrawlerState.getItemCount() != 1)
            {
                return false;
            }
            itmCrawlerState.setProperty("current_action", sCurrentAction);
            itmCrawlerState.setProperty("next_action", sNextAction);
            itmCrawlerState.setAttribute("doGetItem", "0");
            itmCrawlerState = applyItem(itmCrawlerState, ApplyItemActions.Edit);
            if (isError(itmCrawlerState))
            {
                return false;
            }
            return true;
        }



        public void UpdateCrawlerState(Dictionary<string, StateRecord> lastStateRecords)
        {
            try
            {
                Helper.ThrowIfNull(lastStateRecords, "lastStateRecords");
                if (lastStateRecords.Count == 0)
                {
                    return;
                }
                Item itmCrawlerStates = inn.newItem("ES_CrawlerState", "get");
                itmCrawlerStates.setAttribute("select", "id, source_id");
                itmCrawlerStates = applyItem(itmCrawlerStates);
                if (!isError(itmCrawlerStates))
                {
                    for (int i = 0; i < itmCrawlerStates.getItemCount(); i++)
                    {
                        Item itmCrawlerState = itmCrawlerStates.getItemByIndex(i);
                        string sId = itmCrawlerState.getProperty("source_id", "");
                        var stateRecord = (lastStateRecords.ContainsKey(sId) ? lastStateRecords[sId] : null);
                        if (stateRecord != null)
                        {
                            itmCrawlerState.setProperty("last_update", dateTimeToNeutralString(stateRecord.dtLastUpdated));
                            if (stateRecord.bReset || stateRecord.iTotalToProcess != 0)
                            {
                                itmCrawlerState.setProperty("total_to_process", stateRecord.iTotalToProcess.ToString());
                            }
                            if (stateRecord.bReset || stateRecord.iCurrentlyProcessed != 0)
                            {
                                itmCrawlerState.setProperty("currently_processed", stateRecord.iCurrentlyProcessed.ToString());
                            }
                            itmCrawlerState.setAttribute("doGetItem", "0");
                            itmCrawlerState = applyItem(itmCrawlerState, ApplyItemActions.Edit);
                            isError(itmCrawlerState);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                writeLogMsg(exception);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public List<string> GetFileTypeIds(List<string> lstFileTypes)
        {
            var result = new List<string>();
            foreach (var fileType in lstFileTypes)
            {
                if (dictFileTypes.ContainsKey(fileType))
                {
                    result.Add(dictFileTypes[fileType]);
                }
                else
                {
                    writeLogMsg(string.Format(_sNoFileTypeIdFoundPattern, fileType));
                }
            }
            return result;
        }

        public List<string> GetUsers(int page, int pageSize)
        {
            var userIds = new List<string>();
            Item itmAllUsers = inn.newItem("User", "get");
            itmAllUsers.setAttribute("select", "id");
            itmAllUsers.setAttribute("page", page.ToString());
            itmAllUsers.setAttribute("pagesize", pageSize.ToString());
            itmAllUsers = applyItem(itmAllUsers);
            if (!isError(itmAllUsers))
            {
                for (int i = 0, iMax = itmAllUsers.getItemCount(); i < iMax; i++)
                {
                    userIds.Add(itmAllUsers.getItemByIndex(i).getID());
                }
            }
            return userIds;
        }

        public object CreateEmptyItem()
        {
            return inn.newItem();
        }

        public List<ItemInfo> GetItemsToIndex(string indexedType, int page, int pageSize, DateTime? indexedBeforeDate, List<string> fileTypeIds = null)
        {
            Helper.ThrowIfNull(indexedType, nameof(indexedType));
            var result = new List<ItemInfo>();
            Item itmSearchItems = inn.newItem(indexedType, "ES_SearchItemsHandler");
            itmSearchItems.setAttribute("page", page.ToString());
            itmSearchItems.setAttribute("pagesize", pageSize.ToString());
            if (indexedBeforeDate.HasValue)
            {
                itmSearchItems.setProperty("indexed_before", indexedBeforeDate.Value.ToString(ArasDateTimePattern));
            }
            if (IsFileType(indexedType) && fileTypeIds != null && fileTypeIds.Count > 0)
            {
                itmSearchItems.setProperty("file_type", string.Join(",", fileTypeIds));
            }
            itmSearchItems = applyItem(itmSearchItems);
            if (!isError(itmSearchItems))
            {
                for (int i = 0, iMax = itmSearchItems.getItemCount(); i < iMax; i++)
                {
                    Item itmItem = itmSearchItems.getItemByIndex(i);
                    string sIndexedOn = itmItem.getProperty("indexed_on", "");
                    string sModifiedOn = itmItem.getProperty("modified_on", "");
                    var itemInfo = new ItemInfo
                    {
                        Id = itmItem.getID()
                    };
                    if (!string.IsNullOrEmpty(sIndexedOn))
                    {
                        // Server times carry no zone, so Z is appended to read them as UTC. A
                        // value ending at 10:00:00 becomes 10:00 UTC.
                        itemInfo.IndexedOn = DateTime.Parse(sIndexedOn + "Z").ToUniversalTime();
                    }
                    if (!string.IsNullOrEmpty(sModifiedOn))
                    {
                        itemInfo.ModifiedOn = DateTime.Parse(sModifiedOn + "Z").ToUniversalTime();
                    }
                    result.Add(itemInfo);
                }
            }
            return result;
        }

        public List<ItemInfo> GetChildItems(string rootType, List<string> rootIds, string childType, List<string> fileTypeIds = null)
        {
            Helper.ThrowIfNull(rootType, nameof(rootType));
            Helper.ThrowIfNull(rootIds, nameof(rootIds));
            Helper.ThrowIfNull(childType, nameof(childType));
            var result = new List<ItemInfo>();
            Item itmMethod = inn.newItem("Method", "ES_GetIndexedsHandler");
            itmMethod.setProperty("rootType", rootType);
            itmMethod.setProperty("idlist", string.Join(",", rootIds));
            itmMethod.setProperty("indexedType", childType);
            if (IsFileType(childType) && fileTypeIds != null && fileTypeIds.Count > 0)
            {
                itmMethod.setProperty("file_type", string.Join(",", fileTypeIds));
            }

            itmMethod = applyItem(itmMethod);
            if (!isError(itmMethod))
            {
                for (int i = 0, iMax = itmMethod.getItemCount(); i < iMax; i++)
                {
                    Item itmIndexedRoot = itmMethod.getItemByIndex(i);
                    for (int j = 0; j < itmIndexedRoot.node.ChildNodes.Count; j++)
                    {
                        var childNode = itmIndexedRoot.node.ChildNodes[j];
                        string sRootId = itmIndexedRoot.getID();
                        string sId = childNode.InnerText;
                        // Missing attributes give null, which leaves the dates unset and
                        // FileTypeId null.
                        string sIndexedOn = childNode.Attributes["indexed_on"]?.Value;
                        string sModifiedOn = childNode.Attributes["modified_on"]?.Value;
                        string sFileTypeId = childNode.Attributes["file_type"]?.Value;
                        var itemInfo = new ItemInfo
                        {
                            Id = sId,
                            RootId = sRootId,
                        };
                        if (!string.IsNullOrEmpty(sIndexedOn))
                        {
                            itemInfo.IndexedOn = DateTime.Parse(sIndexedOn + "Z").ToUniversalTime();
                        }
                        if (!string.IsNullOrEmpty(sModifiedOn))
                        {
                            itemInfo.ModifiedOn = DateTime.Parse(sModifiedOn + "Z").ToUniversalTime();
                        }
                        itemInfo.FileTypeId = sFileTypeId;
                        result.Add(itemInfo);
                    }
                }
            }
            return result;
        }

        public bool IndexItems(string indexedType, List<string> ids)
        {
            Helper.ThrowIfNull(indexedType, nameof(indexedType));
            Helper.ThrowIfNull(ids, nameof(ids));
            Item itmIndexHandler = inn.newItem("Method", "ES_IndexHandler");
            itmIndexHandler.setProperty("itemType", indexedType);
            itmIndexHandler.setProperty("ids", string.Join(",", ids));
            itmIndexHandler = applyItem(itmIndexHandler);
            return !isError(itmIndexHandler);
        }

        public List<Document> GetPermissions(string itemType, int page, int pageSize, string idlist = null)
        {
            Helper.ThrowIfNull(itemType, nameof(itemType));
            var result = new List<Document>();
            int iPermissionsCount = 0;
            Item itmPermissionsHandler = inn.newItem("Method", "ES_PermissionsHandler");
            itmPermissionsHandler.setProperty("itemType", itemType);
            itmPermissionsHandler.setProperty("pageNumber", page.ToString());
            itmPermissionsHandler.setProperty("pageSize", pageSize.ToString());
            if (idlist != null)
            {
                itmPermissionsHandler.setProperty("idlist", idlist);
            }
            itmPermissionsHandler = applyItem(itmPermissionsHandler);
            if (!isError(itmPermissionsHandler))
            {
                itmPermissionsHandler.loadAML(Utils.ApplyXsltToXml(itmPermissionsHandler.dom?.OuterXml,
                    Utils.GetResource(Assembly.GetExecutingAssembly(), "XSLT.PermissionHandlerResponse.xslt")));
                iPermissionsCount = itmPermissionsHandler.getItemCount();
                for (int i = 0; i < iPermissionsCount; i++)
                {
                    Item itmPermission = itmPermissionsHandler.getItemByIndex(i);
                    Document resultDocument = new Document(itmPermission.getID());
                    // Empty entries are dropped, so "a,,b" yields two ids.
                    string[] arrUsersIds = itmPermission.getProperty("user_ids", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string sUserId in arrUsersIds)
                    {
                        if (!string.IsNullOrEmpty(sUserId))
                        {
                            // A code of -1 means the user is not known yet, and a new code is
                            // allocated for it.
                            int iCode = UsersStorage.Instance.GetCode(sUserId);
                            if (iCode == -1)
                            {
                                iCode = UsersStorage.Instance.NewCode(sUserId);
                            }
                            resultDocument.AddProperty("aes_can_disc", iCode);
                        }
                    }
                    result.Add(resultDocument);
                }
            }
            return result;
        }

        #endregion

        #region Queue

        const string QueueTableName = "ES_IndexQueue";

        public List<IndexedQueueRecord> GetQueueRecords(int maxRecords = 1000)
        {
            var results = new List<IndexedQueueRecord>();
            Item items = inn.newItem(QueueTableName, "get");
            items.setAttribute("select", "root_id,root_type,indexed_id,indexed_type,operation_type");
            items.setAttribute("maxRecords", maxRecords.ToString());
            items = applyItem(items);
            if (isError(items))
            {
                return results;
            }
            for (int index = 0, count = items.getItemCount(); index < count; index++)
            {
                var item = items.getItemByIndex(index);
                var record = new IndexedQueueRecord(item.getID())
                {
                    RootId = item.getProperty("root_id", ""),
                    RootType = item.getProperty("root_type", ""),
                    IndexedId = item.getProperty("indexed_id", "")
                };
                var type = item.getProperty("indexed_type", "");
                // A value with a colon is a file entry, and the part after the last colon is its
                // file type id: "X:123" gives IndexedType File and FileTypeId "123".
                if (type.Contains(":"))
                {
                    record.IndexedType = FileItemType;
                    record.FileTypeId = type.Split(':').Last();
                }
                else
                {
                    record.IndexedType = type;
                }
                record.Status = IndexedQueueRecord.Statuses.New;
                // An unrecognized operation text leaves OperationType at its default value.
                switch (item.getProperty("operation_type", ""))
                {
                    case "Add":
                        record.OperationType = IndexedQueueRecord.OperationTypes.Add;
                        break;
                    case "Add Root":
                        record.OperationType = IndexedQueueRecord.OperationTypes.AddRoot;
                        break;
                    case "Update":
                        record.OperationType = IndexedQueueRecord.OperationTypes.Update;
                        break;
                    case "Delete":
                        record.OperationType = IndexedQueueRecord.OperationTypes.Delete;
                        break;
                    case "Delete Root":
                        record.OperationType = IndexedQueueRecord.OperationTypes.DeleteRoot;
                        break;
                };
                results.Add(record);
            }

            return results;
        }

        public void RemoveQueueRecords(List<IndexedQueueRecord> queueRecords)
        {
            Helper.ThrowIfNull(queueRecords, nameof(queueRecords));
            if (queueRecords.Count == 0)
            {
                return;
            }
            List<string> listIds = queueRecords.Select(x => x.Id).ToList();
            Item items = inn.newItem(QueueTableName, "delete");
            items.setAttribute("idlist", string.Join(",", listIds));
            items = applyItem(items);
            if (isError(items))
            {
                writeLogMsg(string.Format("Unable to remove queue items from Innovator table: {0}", items.getErrorString()));
            }
        }

        #endregion

    }
}

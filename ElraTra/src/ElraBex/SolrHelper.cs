/*
 * Wraps one Solr collection for indexing. It builds atomic-update and delete XML fragments, queues
 * them or sends them through ServerMethods, and runs searches for user groups, users, documents
 * and indexing-queue records. Several update methods only push fragments onto lstDocuments or
 * lstDocumentsToRemove, and nothing is posted until SendSolrUpdate(), SendSolrDelete() or
 * CloseConnection drains those stacks into one <add> or <delete> request, restoring them if the
 * post fails. Other builders, such as AddRoot, UpdateSet(Document, ...), Delete(Document) and
 * ResetPermissions, return XML strings that the caller posts itself. Many Solr calls catch
 * exceptions, log them through the constructor's delegate and return an empty item, zero, false or
 * an empty collection instead. Queue-record field names go through getQueuePropertySolrName on
 * both write and read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Xml;
using MimeVio.Common;
using MimeVio.Common.VO;
using MimeVio_Communicator;
using MimeVio_Communicator.Helpers;
using ArasES_Models;
using Aras.IOM;

namespace ElraBex
{
	public class SolrHelper
	{
		/// <summary>
		/// Upper bound on the characters the string overload of writeLogMsg passes to the logger.
		/// For example, a 700-character message logs only its first 512.
		/// </summary>
		private const int ErrorMaxLength = 512;

		/// <summary>
		/// Full collection URL from the constructor. Every search and update goes to it, and
		/// bIsReady and collectionName are taken apart from it.
		/// </summary>
		private Uri solrURL;

		/// <summary>
		/// Pages through user-group records kept in the same collection, matched by the mapped
		/// queue_type field equal to UserGroupRecord. start and count are the offset and row limit.
		/// A failed search is logged inside GetSolrDocuments instead of propagating.
		/// </summary>
		public List<UserGroup> GetUserGroups(int start, int count)
		{
			var queryParams = new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>(getQueuePropertySolrName("queue_type"), "UserGroupRecord")
			};
			var resultedXml = (Item)GetSolrDocuments(string.Empty, queryParams, string.Empty, count, start);
			return getUserGroups(resultedXml);
		}

		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "Solr")]
		public void AddUserGroup(UserGroup userGroup)
		{
			Helper.ThrowIfNull(userGroup, "userGroup");
			// The group becomes its own document keyed by the group id. Its code goes in
			// ai_d_i_code and each member goes in ai_d_is_users, which is in lstMultivalueFields,
			// so formQuery writes those values with update="add".
			var userGroupDoc = new Document();
			userGroupDoc.AddProperty("id", userGroup.Id);
			userGroupDoc.AddProperty(getQueuePropertySolrName("queue_type"), "UserGroupRecord");
			userGroupDoc.AddProperty("ai_d_i_code", userGroup.Code);

			foreach (var user in userGroup.Users)
			{
				userGroupDoc.AddProperty("ai_d_is_users", user);
			}

			// Sent at once rather than queued. SendSolrUpdate(Document) returns false when
			// formQuery yields no XML or the post fails, and that becomes an exception here.
			if (!SendSolrUpdate(userGroupDoc))
			{
				throw new InvalidOperationException("Adding user group to Solr is failed.");
			}
		}

		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "Solr")]
		public void RemoveUserGroups(List<UserGroup> userGroups)
		{
			Helper.ThrowIfNull(userGroups, "userGroups");
			// An empty list returns before touching the delete stack.
			if (!userGroups.Any())
			{
				return;
			}
			// Each id is queued and then the whole stack is flushed, so ids queued earlier by
			// Delete(string) or RemoveQueueRecord go out in the same request.
			foreach (var userGroup in userGroups)
			{
				Delete(userGroup.Id);
			}
			if (!SendSolrDelete())
			{
				throw new InvalidOperationException("Removing user group from Solr is failed.");
			}
		}

		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
		private List<UserGroup> getUserGroups(Item responseItm)
		{
			var result = new List<UserGroup>();

			if (((responseItm == null) || responseItm.isError()))
			{
				return result;
			}
			var responseDocs = ResponseHelper.GetResultItems(responseItm);
			var resultItemCount = responseDocs.getItemCount();
			for (var i = 0; i < resultItemCount; i++)
			{
				var item = responseDocs.getItemByIndex(i);
				var itemId = ResponseHelper.GetResultItemProperty(item, "id");
				var code = int.Parse(ResponseHelper.GetResultItemProperty(item, "ai_d_i_code", "-1"));
				var users = ResponseHelper.GetResultItemPropertyList(item, "ai_d_is_users").Select(int.Parse).ToList();
				var userGroup = new UserGroup(itemId, code, users);
				result.Add(userGroup);
			}
			return result;
		}

		/// <summary>
		/// Pings only the scheme, host and port of solrURL, passing the collection name separately.
		/// Any exception is logged and counts as not ready.
		/// </summary>
		public bool bIsReady
		{
			get
			{
				try
				{
					return ServerMethods.Ping(new Uri(solrURL.GetLeftPart(UriPartial.Authority)), collectionName);
				}
				catch (Exception)
				{
					writeLogMsg(sWaitingForConnection);
					return false;
				}
			}
		}

		/// <summary>
		/// Called with DynamicInvoke and three arguments (message, member name, calling type name),
		/// so the delegate given to the constructor has to accept that shape or the call throws.
		/// </summary>
		private Delegate _logger;

		/// <summary>
		/// Pending &lt;doc&gt; update fragments pushed by UpdateSet(string, ...), UpdateIsCurrent,
		/// UpdateQueueRecord and DeleteField. SendSolrUpdate() drains them.
		/// </summary>
		private ConcurrentStack<string> lstDocuments;
		/// <summary>
		/// Pending &lt;id&gt; elements pushed by Delete(string). SendSolrDelete() drains them.
		/// </summary>
		private ConcurrentStack<string> lstDocumentsToRemove;

		/// <summary>
		/// Markers isValidQueryXml searches for. Text containing none of them is neither returned
		/// by formQuery nor posted by sendQuery.
		/// </summary>
		List<string> lstActions;

		/// <summary>
		/// Fields formQuery never clears, even when the new property list leaves them out.
		/// </summary>
		List<string> lstAESFields;

		/// <summary>
		/// Fields formQuery writes with update="add" whatever action was asked for, so their values
		/// accumulate rather than replace.
		/// </summary>
		List<string> lstMultivalueFields;
		/// <summary>
		/// Mapped name of is_current, set in the constructor. UpdateIsCurrent writes false to it.
		/// </summary>
		private string sIsCurrentFieldName;

		/// <summary>
		/// Field IsFileItemExist tests for any value.
		/// </summary>
		private string sFileContentFieldName;

		/// <summary>
		/// Relationship fields, as AddRoot writes them: a document lists its roots in aes_root_ids
		/// and their types in aes_root_types, while a root lists its branches in aes_branch_ids.
		/// </summary>
		public const string sAesDocType = "aes_doc_type";
		public const string sAesCanDisc = "aes_can_disc";
		public const string sAesBranchIds = "aes_branch_ids";
		private const string sAesRootIds = "aes_root_ids";
		private const string sAesRootType = "aes_root_types";

  /// <summary>
  /// Collection name taken from the URL path. For example, a path of /coll/ gives coll.
  /// </summary>
  private string collectionName;

		private const string sWaitingForConnection = "Waiting for connection with Solr Cluster Service.";

		private const string sInvalidXmlPattern = "Xml isn't valid: {0}";

		private const string sStartedUpdateCommitPattern = "Started update commit {0}";
		private const string sFinishedUpdateCommitPattern = "Finished update commit {0}, status: {1}";

		private const string sStartedDeleteCommitPattern = "Started delete commit {0}";
		private const string sFinishedDeleteCommitPattern = "Finished delete commit {0}, status: {1}";

		private const string sAddXmlPattern = "<add>{0}</add>";

		private const string sDeleteXmlPattern = "<delete>{0}</delete>";

		private const string sDeleteQueryPattern = "<delete><query>{0}</query></delete>";

		/// <summary>
		/// Used by ResetPermissions: one &lt;doc&gt; with its id, followed by any number of
		/// set-fields built from sFieldXmlPattern.
		/// </summary>
		private const string sDocXmlPattern = "<doc><field name=\"id\">{0}</field>{1}</doc>";

		private const string sFieldXmlPattern = "<field name=\"{0}\" update=\"set\">{1}</field>";

		private const string sIdXmlPattern = "<id>{0}</id>";

		/// <summary>
		/// Atomic update that clears one field by setting it to null. DeleteField queues it.
		/// </summary>
		private const string sDeleteFieldPattern = "<doc><field name=\"id\">{0}</field> <field name=\"{1}\" update=\"set\" null=\"true\" /></doc>";

		/// <summary>
		/// Removes one value from a multivalue field. removeValueFromMultivalueField emits one of
		/// these per document.
		/// </summary>
		private const string sRemoveValueFromFieldPattern = "<doc><field name=\"id\">{0}</field><field name=\"{1}\" update=\"remove\">{2}</field></doc>";
		/// <summary>
		/// Used by DeleteRoot to remove a root id and its type together in one fragment.
		/// </summary>
		public const string DeleteRootXmlPattern = "<doc><field name=\"id\">{0}</field><field name=\"aes_root_ids\" update=\"remove\">{1}</field><field name=\"aes_root_types\" update=\"remove\">{2}</field></doc>";
		/// <summary>
		/// Adds one value to a multivalue field. UpdateAdd builds it.
		/// </summary>
		private const string sAddValueToFieldPattern = "<doc><field name=\"id\">{0}</field><field name=\"{1}\" update=\"add\">{2}</field></doc>";

		/// <summary>
		/// Matches every document of one aes_doc_type that has no aes_root_ids value at all. {0}
		/// sits inside quotes, so RemoveItemsWithoutRoot escapes backslashes and quotes first.
		/// </summary>
		private const string sSearchForEmptyRelationshipsPattern = "*:* AND -aes_root_ids:[* TO *] AND aes_doc_type:\"{0}\"";

		private const string ExceptionPattern = "{0} Line: {1} Source: {2} Data: {3} Inner Exception: {4} Stack Trace: {5}";
		/// <summary>
		/// Paired with Count to test whether a document holds a value. For example, id A, field
		/// aes_root_ids and value R1 give id:A AND aes_root_ids:R1.
		/// </summary>
		private const string sSearchForDocWithFieldValuePattern = "id:{0} AND {1}:{2}";

		/// <summary>
		/// Range matching any value, which turns the pattern above into a has-any-value test.
		/// </summary>
		private const string sNonEmptyValuePattern = "[* TO *]";

		/// <summary>
		/// queue_type value that separates indexing-queue records from the UserGroupRecord and
		/// UserRecord entries in the same collection.
		/// </summary>
		private const string QUEUE_TYPE = "QueueRecord";

		/// <summary>
		/// ServerMethods.Logger is set through the type rather than this instance, so each
		/// SolrHelper constructed overwrites it with its own logger.
		/// </summary>
		public SolrHelper(Delegate logMethod, string sSolrUrl)
		{
			_logger = logMethod;
			ServerMethods.Logger = _logger;

			solrURL = new Uri(sSolrUrl);

			lstActions = new List<string>()
			{
				"\"set\"", "'set'", 
				"\"add\"", "'add'", 
				"\"remove\"", "'remove'", 
				"<delete>"
			};

			lstAESFields = new List<string>()
			{
				"id", 
				sAesRootIds, sAesBranchIds, sAesCanDisc, sAesRootType, sAesDocType, "aes_root"
			};

			lstMultivalueFields = new List<string>()
			{
				sAesRootIds, sAesBranchIds, sAesCanDisc, sAesRootType, "ai_d_is_users"
			};

			sFileContentFieldName = "content";

			lstDocuments = new ConcurrentStack<string>();
			lstDocumentsToRemove = new ConcurrentStack<string>();

			sIsCurrentFieldName = Utils.MapFieldName("is_current", "Boolean");
			collectionName = solrURL.AbsolutePath.Trim('/');
		}

		/// <summary>
		/// Flushes both pending stacks, updates first and then deletes. A failed post leaves its
		/// fragments queued, and only exceptions reach the log here.
		/// </summary>
		public void CloseConnection()
		{
			try
			{
				SendSolrUpdate();
				SendSolrDelete();
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
			}
		}
		/// <summary>
		///     Writes the log message to a log.
		/// </summary>
		/// <param name="exception">
		///     An Exception.
		/// </param>
		/// <param name="sMethodName">
		///     Method name which throws exception.
		/// </param>
		/// <param name="iLineNumber">
		///     Stack number.
		/// </param>
		private void writeLogMsg(Exception exception,
			[CallerMemberName] string sMethodName = "", [CallerLineNumber] int iLineNumber = 0)
		{
			// StackFrame(1) is the method that called writeLogMsg, so parent names the calling
			// type. sMethodName and iLineNumber come from the call site through the caller-info
			// attributes.
			var parent = new StackFrame(1).GetMethod().ReflectedType.ToString();
			var args = new object[] {exception.Message, iLineNumber, exception.Source, exception.Data, exception.InnerException, exception.StackTrace};
			var msg = string.Format(ExceptionPattern, args);
			_logger.DynamicInvoke(new object[] {msg, sMethodName, parent});
		}

		/// <summary>
		///     Writes the log message to a log.
		/// </summary>
		/// <param name="sException">
		///     An Exception.
		/// </param>
		/// <param name="sMethodName">
		///     Method name which throws exception.
		/// </param>
		private void writeLogMsg(string sException, [CallerMemberName] string sMethodName = "")
		{     
			var parent = new StackFrame(1).GetMethod().ReflectedType.ToString();
			// Caps the message at ErrorMaxLength so long texts, such as whole invalid XML bodies
			// from formQuery, are cut before logging.
			int length = sException.Length > ErrorMaxLength ? ErrorMaxLength : sException.Length;
			string logMessage = sException.Substring(0,length);
			_logger.DynamicInvoke(new object[] {logMessage, sMethodName, parent});
		}

		/// <summary>
		/// Joins pre-built &lt;doc&gt; fragments into one &lt;add&gt; request. An empty list
		/// returns true without contacting Solr, and the count only feeds the log text.
		/// </summary>
		public bool SendSolrUpdate(List<string> documents)
		{
			Helper.ThrowIfNull(documents, "documents");
			bool bResult = true;
			if (documents.Count > 0)
			{
				bResult = SendSolrUpdate(string.Join(string.Empty, documents), documents.Count);
			}

			return bResult;
		}
		/// <summary>
		/// Wraps updateXml in &lt;add&gt;...&lt;/add&gt; and posts it through sendQuery. Null or
		/// empty XML counts as success with nothing sent. Exceptions are logged and become false,
		/// so callers see one failure signal.
		/// </summary>
		public bool SendSolrUpdate(string updateXml, int count = 1)
		{
			bool bResult = true;
			if (!string.IsNullOrEmpty(updateXml))
			{
				try
				{
					writeLogMsg(string.Format(CultureInfo.InvariantCulture, sStartedUpdateCommitPattern, count));
					bResult = sendQuery(string.Format(sAddXmlPattern, updateXml));
					writeLogMsg(string.Format(CultureInfo.InvariantCulture,
						sFinishedUpdateCommitPattern, count, bResult));
				}
				catch (Exception exception)
				{
					writeLogMsg(exception);
					bResult = false;
				}
			}

			return bResult;
		}

		/// <summary>
		/// Drains every queued update into one request. The Synchronized attribute locks on this
		/// instance, a lock shared with SendSolrDelete() and SendSolrUpdate(Document), so two
		/// drains of lstDocuments never run at once. Producers push without that lock, which
		/// ConcurrentStack allows.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool SendSolrUpdate()
		{
			bool bResult = true;
			try
			{
				if (lstDocuments.Count > 0)
				{
					var docs = new string[lstDocuments.Count];
					// TryPopRange fills the array newest first, and reversing it puts the
					// fragments in the request in the order they were queued.
					lstDocuments.TryPopRange(docs);
					Array.Reverse(docs);
		  bResult = SendSolrUpdate(string.Join(string.Empty, docs), docs.Length);
					if (!bResult)
					{
						// The array is now oldest first, and PushRange pushes it in order, which
						// leaves the newest fragment on top again. The next drain then retries
						// this batch along with anything queued since.
						lstDocuments.PushRange(docs);
					}
				}
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
				bResult = false;
			}
			return bResult;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool SendSolrUpdate(Document document)
		{
			Helper.ThrowIfNull(document, "document");
			bool bResult = false;
			try
			{
				string sUpdateXml = formQuery(document.sId, document.lstProperties, "set");
				if (!string.IsNullOrEmpty(sUpdateXml))
				{
					bResult = SendSolrUpdate(sUpdateXml);
				}
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
				bResult = false;
			}
			return bResult;
		}

		/// <summary>
		/// Takes ready-made &lt;id&gt; elements and posts them in one &lt;delete&gt;. An empty list
		/// returns true without contacting Solr.
		/// </summary>
		public bool SendSolrDelete(List<string> documents)
		{
			Helper.ThrowIfNull(documents, "documents");
			bool bSuccess = true;
			try
			{
				if (documents.Count > 0)
				{
					writeLogMsg(string.Format(CultureInfo.InvariantCulture,
						sStartedDeleteCommitPattern, documents.Count));
					bSuccess = sendQuery(string.Format(sDeleteXmlPattern, string.Join(string.Empty, documents)));
					writeLogMsg(string.Format(CultureInfo.InvariantCulture,
						sFinishedDeleteCommitPattern, documents.Count, bSuccess));
				}
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
				bSuccess = false;
			}
			return bSuccess;
		}

		/// <summary>
		/// Same drain-and-restore pattern as SendSolrUpdate(), applied to queued ids. The popped
		/// array is not reversed here.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool SendSolrDelete()
		{
			bool bSuccess = true;
			try
			{
				if (lstDocumentsToRemove.Count > 0)
				{
					var docs = new string[lstDocumentsToRemove.Count];
					lstDocumentsToRemove.TryPopRange(docs);
					writeLogMsg(string.Format(sStartedDeleteCommitPattern, docs.Length));
					bSuccess = sendQuery(string.Format(sDeleteXmlPattern, string.Join(string.Empty, docs)));
					writeLogMsg(string.Format(sFinishedDeleteCommitPattern, docs.Length, bSuccess));
					if (!bSuccess)
					{
						lstDocumentsToRemove.PushRange(docs);
					}
				}
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
				bSuccess = false;
			}
			return bSuccess;
		}

		/// <summary>
		/// Builds one &lt;doc&gt; atomic-update element with XmlDocument, which escapes names and
		/// values itself. lstOldProperties describes the document as stored. Any of its fields
		/// missing from the new list, apart from lstAESFields, is cleared with update="set"
		/// null="true".
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "lstFieldsToRemove")]
		[SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults")]
		private string formQuery(string sDocId, List<KeyValuePair<string, object>> lstPropertiesValues, string sAction,
			List<KeyValuePair<string, object>> lstOldProperties)
		{
			bool bIsPropertyMultivalue = false;
			XmlDocument doc = new XmlDocument();
			XmlNode childNode = doc.CreateElement("doc");
			doc.AppendChild(childNode);
			XmlNode fieldNode = doc.CreateElement("field");
			XmlAttribute nameAttr = doc.CreateAttribute("name");
			nameAttr.Value = "id";
			fieldNode.Attributes.Append(nameAttr);
			fieldNode.InnerText = sDocId;
			childNode.AppendChild(fieldNode);
			if (lstOldProperties.Count > 0)
			{
				var lstFieldsToRemove = new List<string>();
				foreach (var property in lstOldProperties)
				{
					// Find returns default(KeyValuePair) when no new property has this key, and
					// that default has a null Key and Value, which is how absence is detected.
					var existedNewProp = lstPropertiesValues.Find(x => string.Equals(x.Key, property.Key));
					if (((existedNewProp.Key == null) && (existedNewProp.Value == null) && !lstAESFields.Contains(property.Key)))
					{
						XmlNode nullFieldNode = doc.CreateElement("field");
						XmlAttribute nullNameAttr = doc.CreateAttribute("name");
						nullNameAttr.Value = property.Key;
						nullFieldNode.Attributes.Append(nullNameAttr);
						XmlAttribute updateAttr = doc.CreateAttribute("update");
						updateAttr.Value = "set";
						nullFieldNode.Attributes.Append(updateAttr);
						XmlAttribute nullAttr = doc.CreateAttribute("null");
						nullAttr.Value = "true";
						nullFieldNode.Attributes.Append(nullAttr);
						childNode.AppendChild(nullFieldNode);
					}
				}
			}
			try
			{
				//add(replace or create) all fields from document
				foreach (var propertyValue in lstPropertiesValues)
				{
					bIsPropertyMultivalue = false;
					// Values are written through ToString, so enums such as queue statuses go out
					// by name. A value whose text is empty is skipped rather than cleared.
					string sValue = propertyValue.Value.ToString();
					if (!string.IsNullOrEmpty(sValue))
					{
						XmlNode valueFieldNode = doc.CreateElement("field");
						XmlAttribute valueNameAttr = doc.CreateAttribute("name");
						valueNameAttr.Value = propertyValue.Key;
						valueFieldNode.Attributes.Append(valueNameAttr);
						XmlAttribute updateAttr = doc.CreateAttribute("update");
						updateAttr.Value = sAction;

						// For multivalue field should use "add" keyword to AddValue to Field
						if (lstMultivalueFields.Contains(propertyValue.Key))
						{
							updateAttr.Value = "add";
							// Skips a multivalue value the document already holds. For example, an
							// old pair (aes_root_ids, "R1") with new value "R1" makes this true
							// and the field is left out, while a new value "R2" is appended with
							// add.
							bIsPropertyMultivalue = lstOldProperties.Contains(new KeyValuePair<string, object>(propertyValue.Key, sValue));
						}

						valueFieldNode.Attributes.Append(updateAttr);
						valueFieldNode.InnerText = sValue;
						
						if (!bIsPropertyMultivalue)
						{					
							childNode.AppendChild(valueFieldNode);
						}
					}
				}
			}
			catch(Exception exception)
			{
				writeLogMsg(exception);
			}

			// Only the marker check applies here. A doc holding just its id, or only empty values,
			// has no update attribute, so it is logged as invalid and an empty string is returned.
			if (isValidQueryXml(doc.InnerXml))
			{
				return doc.InnerXml;
			}
			writeLogMsg(string.Format(sInvalidXmlPattern, doc.InnerXml));

			return string.Empty;
		}

		/// <summary>
		/// Form with no old properties, so no field is cleared and no multivalue value is skipped.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		private string formQuery(string sDocId, List<KeyValuePair<string, object>> lstPropertiesValues, string sAction)
		{
			return formQuery(sDocId, lstPropertiesValues, sAction, new List<KeyValuePair<string, object>>());
		}

		/// <summary>
		/// Plain substring search over lstActions, so quotes in either style pass. An &lt;add&gt;
		/// request passes through its fields' update attributes, and a delete request passes
		/// through its &lt;delete&gt; wrapper.
		/// </summary>
		private bool isValidQueryXml(string sQueryXml)
		{
			foreach (var action in lstActions)
			{
				if (sQueryXml.Contains(action))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Posts through ServerMethods.Update only after the marker check. An unmarked request
		/// returns false just like a failed post, and exceptions are logged rather than thrown.
		/// </summary>
		private bool sendQuery(string sUpdateXml)
		{
			bool bResult = false;
			if (isValidQueryXml(sUpdateXml))
			{
				try
				{
					bResult = ServerMethods.Update(solrURL, sUpdateXml);
				}
				catch (Exception exception)
				{
					writeLogMsg(exception);
				}
			}

			return bResult;
		}

		/// <summary>
		/// Queues a set of the is_current field to the lowercase text false, which reaches Solr on
		/// the next SendSolrUpdate().
		/// </summary>
		public void UpdateIsCurrent(string sDocId)
		{
			var propertiesValuesForUpdate = new List<KeyValuePair<string, object>>()
			{
				new KeyValuePair<string, object>(sIsCurrentFieldName, bool.FalseString.ToLower())
			};
			UpdateSet(sDocId, propertiesValuesForUpdate);
		}

		/// <summary>
		/// Returns, without sending, up to three add fragments: the root id into the document's
		/// aes_root_ids, the document id into the root's aes_branch_ids, and the root type into the
		/// document's aes_root_types. A null document gives an empty string.
		/// </summary>
		public String AddRoot(Document document)
		{
			String toReturn = String.Empty;

			if (document != null)
			{
				// The first two calls each run a Count query and return an empty string when the
				// value is already stored. The root type is always added, because forceAdd skips
				// that check.
				String updateQueryAesRootIds = UpdateAdd(document.sId, sAesRootIds, document.sRootId);
				String updateQueryAesBranchIds = UpdateAdd(document.sRootId, sAesBranchIds, document.sId);
				String updateAesRootType = UpdateAdd(document.sId, sAesRootType, document.sRootType, true);

				toReturn = updateQueryAesRootIds + updateQueryAesBranchIds + updateAesRootType;
			}
			return toReturn;
		}

		/// <summary>
		/// Fetches the listed documents with only id and aes_can_disc, asking for as many rows as
		/// there are ids. A null or empty list returns an empty item without searching, and a
		/// failed search is logged and also returns an empty item.
		/// </summary>
		public Object GetDocsWithPermissions(List<string> docIds)
		{
			object response = ResponseHelper.CreateEmptyItem();
			if ((docIds == null) || docIds.Count == 0)
			{
				return response;
			}

			try
			{
				response = ServerMethods.AgentSearch(solrURL, docIds, "id", 0, docIds.Count, string.Format("id,{0}", sAesCanDisc));
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
			}

			return response;
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public string ResetPermissions(Document doc)
		{            
			StringBuilder sbFields = new StringBuilder();
			StringBuilder retValue = new StringBuilder();
			if (doc == null)
			{
				return retValue.ToString();
			}
			try
			{
				foreach (KeyValuePair<string, object> property in doc.lstProperties)
				{
					sbFields.AppendFormat(sFieldXmlPattern, escapeXml(property.Key), escapeXml(property.Value));
				}
                retValue.AppendFormat(sDocXmlPattern, escapeXml(doc.sId), sbFields.ToString());
           }
			catch (Exception exception)
			{
				writeLogMsg(exception);
			}
            return retValue.ToString();
        }
		/// <summary>
		/// Queues rather than sends. An empty result from formQuery is pushed too, and adds nothing
		/// when the stack is later joined.
		/// </summary>
		public void UpdateSet(string sDocId, List<KeyValuePair<string, object>> lstPropertiesValues)
		{
			try
			{
				var sUpdateXml = formQuery(sDocId, lstPropertiesValues, "set");
				lstDocuments.Push(sUpdateXml);
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
			}
		}
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
		public string UpdateSet(Document document, List<KeyValuePair<string, object>> lstOldProperties)
		{
			string sUpdateXml = string.Empty;
			try
			{
				sUpdateXml = formQuery(document.sId, document.lstProperties, "set", lstOldProperties);

				// A missing aes_root_ids property comes back as a default pair with a null key,
				// which the next check rejects.
				var newRootIds = document.lstProperties.Find(x => string.Equals(x.Key, sAesRootIds));

				if ((newRootIds.Key != null) && (newRootIds.Value != null) && !string.IsNullOrEmpty(newRootIds.Value.ToString()))
				{
					var newRootId = newRootIds.Value.ToString();

					// Looks for a stored aes_branch_ids entry equal to this document's id. Only
					// when none exists is a second <doc> appended that puts the id into the new
					// root's branches. Because aes_branch_ids is multivalue, that fragment uses
					// add, not set.
					var oldRootIds = lstOldProperties.Find(p => string.Equals(p.Key, sAesBranchIds) && object.Equals(p.Value, document.sId));

					if ((oldRootIds.Key == null) && (oldRootIds.Value == null))
					{
						var fieldValues = new[] { new KeyValuePair<string, object>(sAesBranchIds, document.sId) };
						sUpdateXml += formQuery(newRootId, fieldValues.ToList(), "set");
					}
				}
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
			}

			return sUpdateXml;
		}

		/// <summary>
		/// Builds an add fragment unless forceAdd is false and IsMultiValueExist finds the value
		/// already stored, in which case it returns an empty string. Because Count returns 0 on
		/// failure, a failed check still produces the fragment.
		/// </summary>
		public string UpdateAdd(string sDocId, string sFieldName, string sValue, bool forceAdd=false)
		{
			string updateXml = string.Empty;
			if (forceAdd || !IsMultiValueExist(sDocId, sFieldName, sValue))
			{
				updateXml = string.Format(sAddValueToFieldPattern, escapeXml(sDocId), escapeXml(sFieldName), escapeXml(sValue));
			}
			return updateXml;
		}
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public string Delete(Document document)
		{
			string sDeleteXml = string.Format(sIdXmlPattern, escapeXml(document.sId));

			var lstDocIds = QueryByField(sAesBranchIds, document.sId, 0, 100);

			var removeValueFromMultivalueFieldXml = removeValueFromMultivalueField(lstDocIds, sAesBranchIds, document.sId);

			return sDeleteXml + removeValueFromMultivalueFieldXml;
		}

		/// <summary>
		/// Only queues the id. SendSolrDelete() posts it.
		/// </summary>
		public void Delete(string sDocId)
		{
			lstDocumentsToRemove.Push(string.Format(sIdXmlPattern, escapeXml(sDocId)));
		}

		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
		public string DeleteRoot(Document document)
		{
			if (document == null)
			{
				return string.Empty;
			}
			return string.Format(DeleteRootXmlPattern,
				escapeXml(document.sId), escapeXml(document.sRootId), escapeXml(document.sRootType));
		}

		/// <summary>
		/// Queues a null set that clears the field on the next SendSolrUpdate().
		/// </summary>
		public void DeleteField(string sDocId, string sFieldName)
		{
			lstDocuments.Push(string.Format(sDeleteFieldPattern, escapeXml(sDocId), escapeXml(sFieldName)));
		}

		/// <summary>
		/// Null becomes empty. Other values go through ToString and SecurityElement.Escape, which
		/// replaces &lt;, &gt;, &amp;, quote and apostrophe with entities, so a&amp;b becomes
		/// a&amp;amp;b.
		/// </summary>
		private static string escapeXml(object value)
		{
			return value == null ? string.Empty : SecurityElement.Escape(value.ToString());
		}

		/// <summary>
		/// Returns how many matching documents were deleted by query: 0 when none match or the
		/// count failed, and -1 when the delete post fails. For example, a type name a"b is written
		/// as a\"b inside the quoted phrase, and the whole query is XML-escaped because it sits in
		/// &lt;query&gt;.
		/// </summary>
		public int RemoveItemsWithoutRoot(string sItemTypeName)
		{
			var query = string.Format(sSearchForEmptyRelationshipsPattern,
				(sItemTypeName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\""));
			var count = Count(query);
			if (count > 0)
			{
				var sDeleteQueryXml = string.Format(sDeleteQueryPattern, escapeXml(query));
				var sQueryResult = sendQuery(sDeleteQueryXml);
				if (!sQueryResult)
				{
					count = -1;
				}
			}

			return count;
		}

		/// <summary>
		/// Emits one remove fragment per id, so an empty id collection gives an empty string.
		/// </summary>
		private string removeValueFromMultivalueField(Collection<string> lstDocIds, string sFieldName,
			string sValue)
		{
			var sbUpdateXml = new StringBuilder();
			try
			{
				foreach (var sId in lstDocIds)
				{
					sbUpdateXml.AppendFormat(sRemoveValueFromFieldPattern, escapeXml(sId), escapeXml(sFieldName), escapeXml(sValue));
				}
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
			}

			return sbUpdateXml.ToString();
		}

		/// <summary>
		/// Looks the ids up in the id field with rows equal to the id count. A null or empty list,
		/// or a failed search, returns an empty item.
		/// </summary>
		public object GetSolrDocuments(List<string> docIds)
		{
			object response = ResponseHelper.CreateEmptyItem();
			if ((docIds == null) || docIds.Count == 0)
			{
				return response;
			}

			try
			{
				response = ServerMethods.AgentSearch(solrURL, docIds, "id", 0, docIds.Count, string.Empty);
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
			}

			return response;
		}

		/// <summary>
		/// Passes the query, facet pairs, field list and paging straight to AgentSearch. On
		/// exception it logs and returns an empty item, so callers always get a response object.
		/// </summary>
		public object GetSolrDocuments(string sQuery, List<KeyValuePair<string, string>> lstFacets,
			string sFieldNamesToSelect, int iRows, int iStart)
		{
			try
			{
				return ServerMethods.AgentSearch(solrURL, sQuery, lstFacets, sFieldNamesToSelect, iRows, iStart);
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
				return ResponseHelper.CreateEmptyItem();
			}
		}

		/// <summary>
		/// Returns the groups whose code appears in no aes_can_disc value. For example, for codes 5
		/// and 7, a facet count of 3 for 5 and 0 for 7 keeps only the group with code 7. If the
		/// facet is absent from the result, an empty list is returned.
		/// </summary>
		public List<UserGroup> GetObsoleteUserGroups(List<UserGroup> userGroups)
		{
			Helper.ThrowIfNull(userGroups, "userGroups");
			List<UserGroup> obsoleteUserGroups = new List<UserGroup>();
			var lstFacets = new List<Facet>();
			var facetField = new Facet { Name = sAesCanDisc };   
			
		  foreach (var userGroup in userGroups)
			{
				facetField.AddValue(userGroup.Code.ToString(), 0, true);
			}

			lstFacets.Add(facetField);
			var facets = ServerMethods.GetResultFacets(solrURL, string.Empty, lstFacets);
			var resultedFacet = facets.Find(x => string.Equals(x.Name, sAesCanDisc));

			if (resultedFacet != null)
			{
				// A non-numeric facet value makes int.Parse throw. Codes with a positive count are
				// taken as still in use.
				var groupIds = resultedFacet.Values.Where(x => x.Count > 0).Select(x => int.Parse(x.Value)).ToList();
				obsoleteUserGroups = userGroups.Except(userGroups.FindAll(x => groupIds.Contains(x.Code))).ToList();
			}

			return obsoleteUserGroups;
		}

		/// <summary>
		/// Searches for the value UserRecord in the field named by facetFieldName and returns id
		/// plus codeFieldName, paged by start and rows. Failures are logged and give an empty item.
		/// </summary>
		public object GetUsers(string facetFieldName, string codeFieldName, int rows, int start)
		{
			try
			{
				return ServerMethods.AgentSearch(solrURL, new List<string> { "UserRecord" }, facetFieldName, start, rows, string.Format("id,{0}", codeFieldName));
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
				return ResponseHelper.CreateEmptyItem();
			}
		}

		/// <summary>
		/// Returns 0 on any exception, so IsMultiValueExist, IsFileItemExist and
		/// RemoveItemsWithoutRoot read a failed count as no match.
		/// </summary>
		public int Count(string sQuery)
		{
			try
			{
				return ServerMethods.Count(solrURL, sQuery);
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
				return 0;
			}
		}

		public bool IsMultiValueExist(string sDocId, string sFieldName, string sValue)
		{
			var sQuery = string.Format(sSearchForDocWithFieldValuePattern, sDocId, sFieldName, sValue);
			int iCount = Count(sQuery);

			return iCount > 0;
		}

		/// <summary>
		/// True when the document has any value in the content field.
		/// </summary>
		public bool IsFileItemExist(string sDocId)
		{
			var sQuery = string.Format(sSearchForDocWithFieldValuePattern,
				sDocId, sFileContentFieldName, sNonEmptyValuePattern);
			int iCount = Count(sQuery);

			return iCount > 0;
		}

		/// <summary>
		/// Returns the ids of matching documents, at most maxCount of them starting at startIndex.
		/// A failure gives an empty collection, so Delete(Document) then emits no remove fragments.
		/// </summary>
		public Collection<string> QueryByField(string sFieldName, string sValue, int startIndex = 0, int maxCount = 100)
		{
			try
			{
				return ServerMethods.QueryByField(solrURL, sFieldName, sValue,
					"id", startIndex, maxCount);
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
				return new Collection<string>();
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
		public object GetFileProcessors()
		{
			try
			{
				return ServerMethods.GetFileProcessors(solrURL);
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
				return ResponseHelper.CreateEmptyItem();
			}
		}

		/// <summary>
		/// Builds one Facet per queue field: the queue type, the given operation types, the indexed
		/// type, NotStarted status and, only for a non-empty fileTypeIds, the file type ids. It
		/// then fetches up to count records from offset 0. Exceptions from AgentSearch reach the
		/// caller.
		/// </summary>
		public List<IndexedQueueRecord> GetNotStartedQueueRecords(string indexedType,
			List<IndexedQueueRecord.OperationTypes> operationTypes, int count, List<string> fileTypeIds = null)
		{
			Helper.ThrowIfNull(indexedType, "indexedType");
			Helper.ThrowIfNull(operationTypes, "operationTypes");

			var rootQueryParams = new List<Facet>();

			var facetQueueType = new Facet
			{
				Name = getQueuePropertySolrName("queue_type")
			};
			facetQueueType.AddValue(QUEUE_TYPE, 0, true);
			rootQueryParams.Add(facetQueueType);

			var facetOperation = new Facet
			{
				Name = getQueuePropertySolrName("operation_type")
			};
			foreach (var type in operationTypes)
			{
				facetOperation.AddValue(type.ToString(), 0, true);
			}
			rootQueryParams.Add(facetOperation);

			var facetIndexedType = new Facet
			{
				Name = getQueuePropertySolrName("indexed_type")
			};
			facetIndexedType.AddValue(indexedType, 0, true);
			rootQueryParams.Add(facetIndexedType);

			var facetStatus = new Facet
			{
				Name = getQueuePropertySolrName("status")
			};
			facetStatus.AddValue(IndexedQueueRecord.Statuses.NotStarted.ToString(), 0, true);
			rootQueryParams.Add(facetStatus);

			// ?. yields null for a null list, and null > 0 is false, so both null and empty lists
			// skip this facet.
			if (fileTypeIds?.Count > 0)
			{
				var facetFileTypeIds = new Facet
				{
					Name = getQueuePropertySolrName("file_type_id")
				};
				foreach (var type in fileTypeIds)
				{
					facetFileTypeIds.AddValue(type, 0, true);
				}
				rootQueryParams.Add(facetFileTypeIds);
			}

			var resultedXml = ServerMethods.AgentSearch(solrURL, String.Empty, rootQueryParams,
				String.Empty, count, 0);
			return getQueueRecords(resultedXml);
		}

		/// <summary>
		/// Preparing records of one indexed type, limited to the Add and Upgrade operations.
		/// </summary>
		public List<IndexedQueueRecord> GetPreparingQueueRecords(string indexedType, int count)
		{
			Helper.ThrowIfNull(indexedType, "indexedType");

			var rootQueryParams = new List<Facet>();

			var facetQueueType = new Facet
			{
				Name = getQueuePropertySolrName("queue_type")
			};
			facetQueueType.AddValue(QUEUE_TYPE, 0, true);
			rootQueryParams.Add(facetQueueType);

			var facetIndexedType = new Facet
			{
				Name = getQueuePropertySolrName("indexed_type")
			};
			facetIndexedType.AddValue(indexedType, 0, true);
			rootQueryParams.Add(facetIndexedType);

			var facetStatus = new Facet
			{
				Name = getQueuePropertySolrName("status")
			};
			facetStatus.AddValue(IndexedQueueRecord.Statuses.Preparing.ToString(), 0, true);
			rootQueryParams.Add(facetStatus);

			var facet = new Facet { Name = getQueuePropertySolrName("operation_type") };
			facet.AddValue(IndexedQueueRecord.OperationTypes.Add.ToString(), 0, true);
			facet.AddValue(IndexedQueueRecord.OperationTypes.Upgrade.ToString(), 0, true);
			rootQueryParams.Add(facet);

			var resultedXml = ServerMethods.AgentSearch(solrURL, String.Empty, rootQueryParams,
				String.Empty, count, 0);
			return getQueueRecords(resultedXml);
		}

		/// <summary>
		/// Uses the key-value form of GetSolrDocuments, so search failures are logged there instead
		/// of propagating.
		/// </summary>
		public List<IndexedQueueRecord> GetInProgressQueueRecords(int count)
		{
			var queryParams = new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>(getQueuePropertySolrName("queue_type"), QUEUE_TYPE),
				new KeyValuePair<string, string>(getQueuePropertySolrName("status"), IndexedQueueRecord.Statuses.InProgress.ToString())
			};
			var resultedXml = (Item)GetSolrDocuments(string.Empty, queryParams, string.Empty, count, 0);
			return getQueueRecords(resultedXml);
		}

		/// <summary>
		/// Records that are InProgress or Paused and started at least processingTimeout minutes
		/// ago. For example, 30 yields a started_on range of [* TO NOW-30MINUTES].
		/// </summary>
		public List<IndexedQueueRecord> GetOutdatedInProgressQueueRecords(int processingTimeout, int count)
		{
			var rootQueryParams = new List<Facet>();

			var statusFacet = new Facet
			{
				Name = getQueuePropertySolrName("queue_type")
			};
			statusFacet.AddValue(QUEUE_TYPE, 0, true);
			rootQueryParams.Add(statusFacet);

			var facet = new Facet { Name = getQueuePropertySolrName("status") };
			facet.AddValue(IndexedQueueRecord.Statuses.InProgress.ToString(), 0, true);
			facet.AddValue(IndexedQueueRecord.Statuses.Paused.ToString(), 0, true);
			rootQueryParams.Add(facet);

			var sQuery = string.Format("{0}:[* TO NOW-{1}MINUTES]",
				getQueuePropertySolrName("started_on"), processingTimeout);
			var resultedXml = ServerMethods.AgentSearch(solrURL, sQuery, rootQueryParams, string.Empty, count, 0);
			return getQueueRecords(resultedXml);
		}

		/// <summary>
		/// Preparing records of every indexed type and operation.
		/// </summary>
		public List<IndexedQueueRecord> GetPreparingQueueRecords(int count)
		{
			var queryParams = new List<KeyValuePair<string, string>>
			{
				new KeyValuePair<string, string>(getQueuePropertySolrName("queue_type"), QUEUE_TYPE),
				new KeyValuePair<string, string>(getQueuePropertySolrName("status"), IndexedQueueRecord.Statuses.Preparing.ToString())
			};
			var resultedXml = (Item)GetSolrDocuments(string.Empty, queryParams, string.Empty, count, 0);
			return getQueueRecords(resultedXml);
		}

		/// <summary>
		/// Returns the queue records whose indexed_id is one of indexedIds, up to 100000 rows in
		/// one request. An empty list returns an empty list without searching.
		/// </summary>
		public List<IndexedQueueRecord> QueueRecordsExist(List<string> indexedIds)
		{
			Utils.ThrowIfNull(indexedIds, "indexedIds");
			var records = new List<IndexedQueueRecord>();

			if (indexedIds.Count == 0)
				return records;

			var rootQueryParams = new List<Facet>();

			var facetQueueType = new Facet
			{
				Name = getQueuePropertySolrName("queue_type")
			};
			facetQueueType.AddValue(QUEUE_TYPE, 0, true);
			rootQueryParams.Add(facetQueueType);

			var facetIds = new Facet
			{
				Name = getQueuePropertySolrName("indexed_id")
			};
			foreach (var id in indexedIds)
			{
				facetIds.AddValue(id, 0, true);
			}
			rootQueryParams.Add(facetIds);

			var resultedXml = ServerMethods.AgentSearch(solrURL, String.Empty, rootQueryParams, String.Empty, 100000, 0);
			records = getQueueRecords(resultedXml);
			return records;
		}

		/// <summary>
		/// Adding and updating share one path: both queue a set update keyed by the record id.
		/// </summary>
		public void AddQueueRecord(IndexedQueueRecord queueRecord)
		{
			UpdateQueueRecord(queueRecord);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public void AddQueueRecords(List<IndexedQueueRecord> queueRecords)
		{
			foreach (var queueRecord in queueRecords)
			{
				AddQueueRecord(queueRecord);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public void UpdateQueueRecord(IndexedQueueRecord queueRecord)
		{
			var properties = new List<KeyValuePair<string, object>>();

			properties.Add(new KeyValuePair<string, object>(getQueuePropertySolrName("queue_type"), QUEUE_TYPE));

			if (!string.IsNullOrEmpty(queueRecord.RootId))
			{
				properties.Add(new KeyValuePair<string, object>(getQueuePropertySolrName("root_id"), queueRecord.RootId));
			}

			if (!string.IsNullOrEmpty(queueRecord.RootType))
			{
				properties.Add(new KeyValuePair<string, object>(getQueuePropertySolrName("root_type"), queueRecord.RootType));
			}

			if (!string.IsNullOrEmpty(queueRecord.IndexedId))
			{
				properties.Add(new KeyValuePair<string, object>(getQueuePropertySolrName("indexed_id"), queueRecord.IndexedId));
			}

			if (!string.IsNullOrEmpty(queueRecord.IndexedType))
			{
				properties.Add(new KeyValuePair<string, object>(getQueuePropertySolrName("indexed_type"), queueRecord.IndexedType));
			}

			if (!string.IsNullOrEmpty(queueRecord.FileTypeId))
			{
				properties.Add(new KeyValuePair<string, object>(getQueuePropertySolrName("file_type_id"), queueRecord.FileTypeId));
			}

			// DateTime.MinValue marks an unset start time. Set times are stored as UTC text.
			if (queueRecord.StartedOn != DateTime.MinValue)
			{
				properties.Add(new KeyValuePair<string, object>(getQueuePropertySolrName("started_on"), convertDateToSolrFormat(queueRecord.StartedOn)));
			}

			if (queueRecord.Status != IndexedQueueRecord.Statuses.Undefined)
			{
				// The enum is stored as an object, and formQuery writes it by name through
				// ToString.
				properties.Add(new KeyValuePair<string, object>(getQueuePropertySolrName("status"), queueRecord.Status));
			}

			if (queueRecord.OperationType != IndexedQueueRecord.OperationTypes.Undefined)
			{
				properties.Add(new KeyValuePair<string, object>(getQueuePropertySolrName("operation_type"), queueRecord.OperationType));
			}

			UpdateSet(queueRecord.Id, properties);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public void UpdateQueueRecords(List<IndexedQueueRecord> queueRecords)
		{
			foreach (var queueRecord in queueRecords)
			{
				UpdateQueueRecord(queueRecord);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public void RemoveQueueRecord(IndexedQueueRecord queueRecord)
		{
			Delete(queueRecord.Id);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public void RemoveQueueRecords(List<IndexedQueueRecord> queueRecords)
		{
			foreach (var queueRecord in queueRecords)
			{
				RemoveQueueRecord(queueRecord);
			}
		}

		[SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Enum.TryParse<ArasES_Models.IndexedQueueRecord+OperationTypes>(System.String,ArasES_Models.IndexedQueueRecord+OperationTypes@)")]
		[SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Enum.TryParse<ArasES_Models.IndexedQueueRecord+Statuses>(System.String,ArasES_Models.IndexedQueueRecord+Statuses@)")]
		private List<IndexedQueueRecord> getQueueRecords(Item responseItm)
		{
			var result = new List<IndexedQueueRecord>();
			if (((responseItm == null) || responseItm.isError()))
			{
				return result;
			}
			var responseDocs = ResponseHelper.GetResultItems(responseItm);
			var resultItemCount = responseDocs.getItemCount();
			for (var i = 0; i < resultItemCount; i++)
			{
				var item = responseDocs.getItemByIndex(i);
				var record = new IndexedQueueRecord(ResponseHelper.GetResultItemProperty(item, getQueuePropertySolrName("id")));
				record.RootId = ResponseHelper.GetResultItemProperty(item, getQueuePropertySolrName("root_id"));
				record.RootType = ResponseHelper.GetResultItemProperty(item, getQueuePropertySolrName("root_type"));
				record.IndexedId = ResponseHelper.GetResultItemProperty(item, getQueuePropertySolrName("indexed_id"));
				record.IndexedType = ResponseHelper.GetResultItemProperty(item, getQueuePropertySolrName("indexed_type"));
				record.FileTypeId = ResponseHelper.GetResultItemProperty(item, getQueuePropertySolrName("file_type_id"));

				string startedOn = ResponseHelper.GetResultItemProperty(item, getQueuePropertySolrName("started_on"));
				DateTime dStartedOn;
				// A missing or unparsable started_on leaves StartedOn unset.
				if ((!string.IsNullOrEmpty(startedOn)) && DateTime.TryParse(startedOn, out dStartedOn))
				{
					record.StartedOn = dStartedOn;
				}
				IndexedQueueRecord.Statuses status;
				// A missing or unknown status leaves the enum's zero value, because the TryParse
				// result is ignored. The same holds for operationType below.
				Enum.TryParse(ResponseHelper.GetResultItemProperty(item, getQueuePropertySolrName("status")), out status);
				record.Status = status;
				IndexedQueueRecord.OperationTypes operationType;
				Enum.TryParse(ResponseHelper.GetResultItemProperty(item, getQueuePropertySolrName("operation_type")), out operationType);
				record.OperationType = operationType;
				result.Add(record);
			}
			return result;
		}

		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
		private string convertDateToSolrFormat(DateTime dt)
		{
			// The "s" format gives yyyy-MM-ddTHH:mm:ss with no zone and no fractions of a second,
			// and the appended Z marks the converted value as UTC.
			return dt.ToUniversalTime().ToString("s") + "Z";
		}

		/// <summary>
		/// id is kept as is, and every other queue property is mapped with the type from
		/// getQueuePropertySolrType. Writers and readers both call this, so they agree on field
		/// names.
		/// </summary>
		private string getQueuePropertySolrName(string property)
		{
			string propertySolrName = property;
			if (property != "id")
			{
				propertySolrName = MimeVio.Common.Utils.MapFieldName(property, getQueuePropertySolrType(property));
			}
			return propertySolrName;
		}

		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
		private string getQueuePropertySolrType(string property)
		{
			string resultedType = String.Empty;
			if (property == "started_on" || property == "indexed_on" || property == "modified_on")
			{
				resultedType = "date";
			}
			else
			{
				resultedType = "string";
			}
			return resultedType;
		}
	}
}

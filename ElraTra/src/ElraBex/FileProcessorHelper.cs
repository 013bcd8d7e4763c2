/*
 * Wraps two calls to a file processor service: one reads its balance and one uploads a document
 * into a collection. The constructor takes the collection name from the cluster URL and stores the
 * login, password hash and database name that AddFile passes on. Both methods return -1 when they
 * fail. They send exceptions to the logger delegate instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using Aras.IOM;
using MimeVio_Communicator;
using MimeVio_Communicator.BAL;
using MimeVio_Communicator.Helpers;
using ArasES_Models;

#pragma warning disable S3885 // "Assembly.Load" should be used

namespace ElraBex
{
	public class FileProcessorHelper
	{
		private const string ExceptionPattern = "{0} Line: {1} Source: {2} Data: {3} Inner Exception: {4} Stack Trace: {5}";
		private Delegate logger;
		private string userLogin;
		private string userPasswordHash;
		private string db;
		private string collectionName;

		[SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Login")]
		public FileProcessorHelper(Delegate logMethod, string clusterUrl, string arasLogin, string arasPasswordHash, string dbName)
		{
			this.logger = logMethod;
			this.collectionName = new Uri(clusterUrl)?.AbsolutePath?.Trim(new[] { '/' });
			this.userLogin = arasLogin;
			this.userPasswordHash = arasPasswordHash;
			this.db = dbName;
		}

		private void writeLogMsg(Exception exception, [CallerMemberName]string sMethodName = "", [CallerLineNumber] int iLineNumber = 0)
		{
			// Frame 1 is the method of this class that caught the exception. The delegate must
			// accept the message, the method name and the class name, in that order.
			string sCallingClassName = new StackFrame(1).GetMethod().ReflectedType.ToString();
			this.logger.DynamicInvoke(
				string.Format(ExceptionPattern, exception.Message, iLineNumber, exception.Source, exception.Data, exception.InnerException, exception.StackTrace),
				sMethodName, sCallingClassName);
		}

		public int GetFileProcessorStatus(Uri fileProcessorUrl)
		{
			// This is returned when the service reports an error. It is also the fallback when the
			// balance cannot be parsed.
			int iBalance = -1;
			Item itemResult = ResponseHelper.CreateEmptyItem();
			try
			{
				TikaStatusServiceRequest fpStatusRequest = new TikaStatusServiceRequest(fileProcessorUrl);
				fpStatusRequest.Run();
				if (fpStatusRequest.IsError())
				{
					ResponseHelper.WriteLogMsg(this.logger, fpStatusRequest, "GetFileProcessorStatus");
					return iBalance;
				}
				// The response is turned into AML by an XSLT stored in the request type's
				// assembly.
				string sResult = MimeVio.Common.Utils.ApplyXsltToXml(fpStatusRequest.GetResponse(), MimeVio.Common.Utils.GetResource(Assembly.GetAssembly(fpStatusRequest.GetType()), "XSLT.FPSTATUSRESPONSE.xslt"));
				itemResult.loadAML(sResult);
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
			}
			// If the request threw, itemResult is still the empty item, so a missing or
			// non-numeric balance gives -1.
			return Helper.StringToInt32(itemResult.getProperty("balance"), iBalance);
		}

		public int AddFile(Document document, Uri fileProcessorUrl)
		{
			int response = -1;
			try
			{
				// The service is never called without an id, a file path and a URL.
				if (document == null || string.IsNullOrEmpty(document.sId) || string.IsNullOrEmpty(document.sFilePath) || fileProcessorUrl == null)
				{
					return response;
				}
				// The collection name is appended directly to the text of the processor URL.
				response = ServerMethods.UploadFileTika(
					new Uri(fileProcessorUrl.ToString() + this.collectionName), document.sFilePath, document.sFileName, document.sId, document.sVaultId,
					"ai_d_ss_", "content", document.lstProperties, userLogin, userPasswordHash, db);
			}
			catch (Exception exception)
			{
				writeLogMsg(exception);
			}
			return response;
		}
	}
}

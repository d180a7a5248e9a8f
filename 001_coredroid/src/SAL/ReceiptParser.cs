/*
 * Wraps the receipt REST endpoints and the OCR scan and categorize calls, and keeps the latest
 * results in its public properties. Each call builds a new RemoteParser and passes query values as
 * a string dictionary. After a successful receipt call, TransferTags flattens each receipt's tag
 * groups into one Tags list. Callback methods report through Receipts or Receipt and Exception
 * before they invoke the supplied action, so callers read those properties inside the action. Task
 * methods return the result directly. OCR and category results have their categories swapped for
 * locally known ExpenseCategory objects and reordered by LoadCategories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.SAL
{
	public class ReceiptParser
	{
		public enum HandoverType
		{
			HANDOVER,
			DIRECT_HANDOVER
		}

		public enum SortParameter
		{
			DATE,
			CITY,
			STORE,
			PRICE
		}

		public enum SortOrder
		{
			ASCENDING,
			DESCENDING
		}

		/// <summary>
		/// Set once, when the type is first used. Later changes to the current target are not seen
		/// by methods that use this URL.
		/// </summary>
		static private string _baseUrl;
		static ReceiptParser()
		{
			_baseUrl = AppTargetSelector.Instance.CurrentTarget.BaseAPIURL;
		}

		/// <summary>
		/// The inner list starts empty so GetReceipt, AddReceipt and UpdateReceipt can append to
		/// Receipts.Receipts straight away.
		/// </summary>
		public ReceiptParser()
		{
			Receipts = new ReceiptList ();
			Receipts.Receipts = new List<Receipt> ();
		}

		public ReceiptList Receipts{ get; set; }
		public Receipt Receipt{ get; set; }
		public Response Response{ get; set; }
		public Exception Exception { get; set;  }


		/// <summary>
		/// Rebuilds every held receipt's Tags from scratch by concatenating its groups' tags in
		/// group order. pos always equals the current count, so InsertRange appends. For example,
		/// groups of 2 and 3 tags give 5 tags, with group one's tags first. A receipt with no
		/// TagGroups ends with an empty list.
		/// </summary>
		void TransferTags()
		{
			if (Receipts != null && Receipts.Receipts != null) {
				foreach (Receipt r in Receipts.Receipts) {
					r.Tags = new List<Tag>();
					int pos = 0;
					if (r.TagGroups != null) {
						foreach (TagGroup g in r.TagGroups) {
							r.Tags.InsertRange (pos, g.Tags);
							pos = r.Tags.Count;
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies the receipt's pending deletions onto its flat Tags so the service receives them
		/// with the save. receipt.Tags must not be null, or the foreach throws.
		/// </summary>
		void TransferTagsDeleteFlag(Receipt receipt)
		{
			foreach (Tag tag in receipt.Tags) {
				if (receipt.TagIsToBeDeleted (tag.Id)) {
					tag.Delete = true;
				}
			}
		}

		/// <summary>
		/// After a save, Receipt holds the service's reply and origin holds what was sent. Groups
		/// are matched by Id and tags by Name, using the first match. The sent tag's Identifier is
		/// then written onto the reply's tag. Tags with no match keep the reply's value. Nothing
		/// happens if either side has no TagGroups.
		/// </summary>
		void TransferTagIDs(Receipt origin)
		{
			if (origin.TagGroups != null && Receipt.TagGroups != null) {
				// walk over all tag groups
				foreach (TagGroup tg in Receipt.TagGroups) {
					// find a tag group with the same guid
					TagGroup first = origin.TagGroups.Find (g => g.Id == tg.Id);
					if (first != null) {
						// walk over all tags in that group
						foreach (Tag tag in tg.Tags) {
							// find a tag with the same name..
							Tag second = first.Tags.Find( t => t.Name == tag.Name);
							if (second != null) {
								tag.Identifier = second.Identifier;	// .. and copy the id over
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Fetches one receipt with full tags, appends it to Receipts and re-flattens the tags of
		/// every held receipt. A failed request throws out of the await.
		/// </summary>
		public async Task<Receipt> GetReceipt(string id)
		{
			RemoteParser<Receipt, ReceiptList> rp = new RemoteParser<Receipt, ReceiptList>(_baseUrl);
			Dictionary<string,string> parameters = new Dictionary<string, string>();
			parameters.Add ("tagFormat", "full");
			Task<Receipt> rt = rp.GetObject("receipts", id, parameters);
			await rt;
			Receipts.Receipts.Add (rt.Result);
			TransferTags ();
			return rt.Result;
		}

		/// <summary>
		/// Asks for the first 20 receipts, newest purchase date first, with no free text. If
		/// lastUpdate is not MinValue, the full overload drops the paging values and asks for
		/// changes instead.
		/// </summary>
		public void GetReceipts(DateTime lastUpdate, Action action)
		{
			GetReceipts (20, 0, SortParameter.DATE, SortOrder.DESCENDING, "", lastUpdate, action);
		}

		/// <summary>
		/// A max or offset of 0 is left out, so the server's own paging applies. Unlike GetReceipt,
		/// the result replaces Receipts instead of being appended.
		/// </summary>
		public async Task<ReceiptList> GetReceipts(string searchString, int max = 0, int offset = 0)
		{
			RemoteParser<Receipt, ReceiptList> rp = new RemoteParser<Receipt, ReceiptList>(_baseUrl);
			Dictionary<string,string> parameters = new Dictionary<string, string>();
			parameters.Add ("tagFormat", "full");
			parameters.Add ("freeText", searchString);
			if (max != 0) {
				parameters.Add ("max", max.ToString());
			}
			if (offset != 0) {
				parameters.Add ("offset", offset.ToString());
			}
			Task<ReceiptList> rt = rp.GetObjects ("receipts", parameters);
			await rt;
			Receipts = rt.Result;
			TransferTags ();
			return rt.Result;
		}

		/// <summary>
		/// Maps the enum to the server's sort field. Values outside the enum fall back to
		/// purchase_date.
		/// </summary>
		KeyValuePair<string,string> GetSortParameter(SortParameter sortParameter)
		{
			switch (sortParameter) {
			case SortParameter.CITY:
				return new KeyValuePair<string,string> ("sort", "store_address_city");
			case SortParameter.DATE:
				return new KeyValuePair<string,string> ("sort", "purchase_date");
			case SortParameter.PRICE:
				return new KeyValuePair<string,string> ("sort", "total_amount");
			case SortParameter.STORE:
				return new KeyValuePair<string,string> ("sort", "store_name");
			}
			return new KeyValuePair<string,string> ("sort", "purchase_date");
		}

		/// <summary>
		/// Values outside the enum fall back to descending.
		/// </summary>
		KeyValuePair<string,string> GetSortOrder(SortOrder sortOrder)
		{
			switch (sortOrder) {
			case SortOrder.ASCENDING:
				return new KeyValuePair<string,string> ("order", "asc");
			case SortOrder.DESCENDING:
				return new KeyValuePair<string,string> ("order", "desc");
			}
			return new KeyValuePair<string,string> ("order", "desc");
		}

		/// <summary>
		/// Sends either paging (max and offset, when lastUpdate is MinValue) or changedSince, never
		/// both. lastUpdate should already be UTC, because SpecifyKind only relabels the kind
		/// without converting the time.
		/// </summary>
		public void GetReceipts(int max, int offset, SortParameter sortParameter, SortOrder sortOrder, string freeText, DateTime lastUpdate, Action action)
		{
			RemoteParser<Receipt, ReceiptList> parser = new RemoteParser<Receipt, ReceiptList>(_baseUrl);
			Dictionary<string,string> parameters = new Dictionary<string, string>();
			KeyValuePair<string,string> parameter = GetSortParameter (sortParameter);
			KeyValuePair<string,string> order = GetSortOrder (sortOrder);
			parameters.Add (parameter.Key, parameter.Value);
			parameters.Add (order.Key, order.Value);
			parameters.Add ("tagFormat", "full");
			if (lastUpdate == DateTime.MinValue) {
				parameters.Add ("max", max.ToString ());
				parameters.Add ("offset", offset.ToString ());
			} else {
				parameters.Add ("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString ("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
			}
			// The action runs on both success and failure. On failure Receipts becomes null and
			// Exception is set, so the action must check them.
			parser.GetObjects ("receipts", parameters, () => 
				{
					if (parser.Exception == null)
					{
						Receipts = parser.Objects;
						TransferTags();
						action();
					}
					else
					{
						Receipts = null;
						Exception = parser.Exception;
						action();
					}
				});
		}

		/// <summary>
		/// Deletion flags are set before sending. Receipt is set to the outgoing receipt so the
		/// callback can keep it as origin.
		/// </summary>
		public void AddReceipt(Receipt receipt, Action action)
		{
			TransferTagsDeleteFlag (receipt);
			Receipt = receipt;
			RemoteParser<Receipt, ReceiptList> parser = new RemoteParser<Receipt, ReceiptList>(_baseUrl);
			parser.AddObject ("receipts", receipt, () =>
				{
					if (parser.Exception == null)
					{
						// Keeps the sent receipt, because the next line overwrites Receipt and
						// TransferTagIDs needs both.
						Receipt origin = Receipt;
						Receipt = parser.Object;	// contains tags from the service with their ids
						Receipts.Receipts.Add (parser.Object);
						TransferTags();
						// Has to run after TransferTags and after Receipt is replaced, since it
						// writes identifiers into the reply's groups.
						TransferTagIDs (origin);
						action();
					}
					else
					{
						Receipt = null;
						Exception = parser.Exception;
						action();
					}
				});
		}

		/// <summary>
		/// Links a receipt by its code through the member URL, not the API URL. An amount of 0 is
		/// omitted. If the failed response's JSON carries amountNeeded true, the error becomes an
		/// ArgumentException with message AMOUNT_NEEDED for parameter amount, so the caller can
		/// retry with an amount. Other failures rethrow the original exception.
		/// </summary>
		public async Task<Receipt> AddReceipt(String receiptCode, double amount = 0)
		{
			TaskCompletionSource<Receipt> tcs = new TaskCompletionSource<Receipt> ();

			RemoteParser<Receipt, ReceiptList> parser = new RemoteParser<Receipt, ReceiptList>(AppTargetSelector.Instance.CurrentTarget.BaseMemberURL);
			Dictionary<string,string> parameters = new Dictionary<string, string>();
			parameters.Add ("receiptFormat", "api");
			parameters.Add ("receiptCode", receiptCode);
			if (amount != 0) {
				parameters.Add ("amount", amount.ToString());
			}

			Task<Receipt> rt = parser.DoGet("mobileReceipt/connectReceipt", parameters);
			try
			{
				await rt;
				Receipts.Receipts.Add (parser.Object);
				TransferTags();
				tcs.SetResult(parser.Object);
			}
			catch (Exception ex)
			{
				JObject responseData = null;
				if (parser.Content != null) {
					responseData = JObject.Parse (parser.Content);
				}
				if (responseData != null && responseData ["amountNeeded"] != null && (bool)responseData ["amountNeeded"]) {
					tcs.TrySetException(new ArgumentException ("AMOUNT_NEEDED", "amount"));
				} else {
					tcs.TrySetException (ex);
				}
			}
			// Awaiting tcs.Task rethrows the exception set in the catch. It is only used when the
			// request itself faulted.
			if (rt.IsFaulted) {
				return await tcs.Task;
			} else {
			    return rt.Result;
			}
		}

		/// <summary>
		/// Follows the same pattern as the callback AddReceipt. The reply is appended to Receipts
		/// without removing any earlier copy of the same receipt.
		/// </summary>
		public void UpdateReceipt(Receipt receipt, Action action)
		{
			TransferTagsDeleteFlag (receipt);
			Receipt = receipt;
			RemoteParser<Receipt, ReceiptList> parser = new RemoteParser<Receipt, ReceiptList>(_baseUrl);
			parser.UpdateObject ("receipts", receipt, () =>
				{
					if (parser.Exception == null)
					{
						Receipt origin = Receipt;
						Receipt = parser.Object;	// contains tags with assigned ids
						Utilities.WriteLine("****************** ReceiptParser::UpdateReceipt done for receipt {0} - {1}", Receipt.Description, Receipt.Status);
						Receipts.Receipts.Add (parser.Object);
						TransferTags();
						TransferTagIDs (origin);
						action();
					}
					else
					{
						Receipt = null;
						Exception = parser.Exception;
						action();
					}
				});
		}

		/// <summary>
		/// Unlike the callback overload, this neither sets Receipt nor copies tag identifiers. The
		/// reply is only appended and flattened.
		/// </summary>
		public async Task<Receipt> UpdateReceipt(Receipt receipt)
		{
			TransferTagsDeleteFlag (receipt);
			RemoteParser<Receipt, ReceiptList> parser = new RemoteParser<Receipt, ReceiptList>(_baseUrl);
			Task<Receipt> rt = parser.UpdateObject ("receipts", receipt);
			await rt;
			Receipts.Receipts.Add (parser.Object);
			TransferTags();
			Utilities.WriteLine("****************** ReceiptParser::UpdateReceipt done for receipt {0} - {1}", parser.Object.Description, parser.Object.Status);
			return rt.Result;
		}

		/// <summary>
		/// Builds a JSON body holding only the non-empty values. Content goes under data, language
		/// under tesseractLanguage and responseId under id. A null deserialized response gives a
		/// null result. Failures are rethrown through tcs.
		/// </summary>
		public async Task<OCRResponse> GetOCRResponse(string content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
		{
			TaskCompletionSource<OCRResponse> tcs = new TaskCompletionSource<OCRResponse> ();

			JObject requestContent = new JObject();
			if (!string.IsNullOrEmpty(content)) {
				requestContent ["data"] = content;
			}
			if (!string.IsNullOrEmpty(receiptId)) {
				requestContent ["receiptId"] = receiptId;
			}
			if (!string.IsNullOrEmpty(language)) {
				requestContent ["tesseractLanguage"] = language;
			}
			if (!string.IsNullOrEmpty(responseId)) {
				requestContent ["id"] = responseId;
			}
			if (!string.IsNullOrEmpty(categoryId)) {
				requestContent ["categoryId"] = categoryId;
			}
			if (!string.IsNullOrEmpty(organizationId)) {
				requestContent ["organizationId"] = organizationId;
			}
			Task<JObject> rt = Helpers.DoPostObject("ocr/scan", requestContent);
			try {
				await rt;
				OCRResponse ocrResopnse = rt.Result.ToObject<OCRResponse> ();
				if (ocrResopnse!= null)
				{
					if (ocrResopnse.Suggestions != null && ocrResopnse.Suggestions.Categories != null)
					{
						ocrResopnse.Suggestions.Categories = LoadCategories (ocrResopnse.Suggestions.Categories);
					}
					tcs.SetResult (ocrResopnse);
				}
				else
				{
					tcs.SetResult(null);
				}
			} catch (Exception ex) {
				tcs.TrySetException (ex);
			}
			return await tcs.Task;
		}

		/// <summary>
		/// Same as the string overload, but the bytes go through DoPostFile and the other non-empty
		/// values are sent as parameters.
		/// </summary>
		public async Task<OCRResponse> GetOCRResponse(byte[] content, string receiptId = null, string language = null, string responseId = null, string categoryId = null, string organizationId = null)
		{
			TaskCompletionSource<OCRResponse> tcs = new TaskCompletionSource<OCRResponse> ();

			Dictionary<string,string> parameters = new Dictionary<string, string>();
			if (!string.IsNullOrEmpty(receiptId)) {
				parameters.Add("receiptId", receiptId);
			}
			if (!string.IsNullOrEmpty(language)) {
				parameters.Add("tesseractLanguage", language);
			}
			if (!string.IsNullOrEmpty(responseId)) {
				parameters.Add("id", responseId);
			}
			if (!string.IsNullOrEmpty(categoryId)) {
				parameters.Add("categoryId", categoryId);
			}
			if (!string.IsNullOrEmpty(organizationId)) {
				parameters.Add("organizationId", organizationId);
			}

			Task<JObject> rt = Helpers.DoPostFile("ocr/scan", content, parameters);
			try {
				await rt;
				OCRResponse ocrResopnse = rt.Result.ToObject<OCRResponse> ();
				if (ocrResopnse != null) {
					if (ocrResopnse.Suggestions != null && ocrResopnse.Suggestions.Categories != null) {
						ocrResopnse.Suggestions.Categories = LoadCategories (ocrResopnse.Suggestions.Categories);
					}
					tcs.SetResult (ocrResopnse);
				} else {
					tcs.SetResult(null);
				}
			} catch (Exception ex) {
				tcs.TrySetException (ex);
			}
			return await tcs.Task;
		}

		/// <summary>
		/// Returns null when the reply or its category list is null. Otherwise the categories are
		/// resolved and sorted locally.
		/// </summary>
		public async Task<ExpenseCategoryList> GetSuggestedCategories(string ocrResultId, string organizationId)
		{
			TaskCompletionSource<ExpenseCategoryList> tcs = new TaskCompletionSource<ExpenseCategoryList> ();

			JObject requestContent = new JObject();
			requestContent ["ocrResultId"] = ocrResultId;
			requestContent ["organizationId"] = organizationId;
			Task<JObject> rt = Helpers.DoPostObject("ocr/categorize", requestContent);
			try {
				await rt;
				ExpenseCategoryList expenseCategoryList = rt.Result.ToObject<ExpenseCategoryList> ();
				if (expenseCategoryList != null && expenseCategoryList.ExpenseCategories != null)
				{
					expenseCategoryList.ExpenseCategories = LoadCategories (expenseCategoryList.ExpenseCategories);
					tcs.SetResult (expenseCategoryList);
				}
				else
				{
					tcs.SetResult(null);
				}
			} catch (Exception ex) {
				tcs.TrySetException (ex);
			}
			return await tcs.Task;
		}

		/// <summary>
		/// Replaces each entry in place with the category CoreFacade returns for its Id, keeping
		/// the server's SortOrder. It then returns a new list sorted ascending by SortOrder.
		/// OrderBy is stable, so ties keep server order. For example, server entries A(3) and B(1)
		/// come back as B, A.
		/// </summary>
		List<ExpenseCategory> LoadCategories(List<ExpenseCategory> categories)
		{
			for (int i = 0; i < categories.Count; i++) {
				ExpenseCategory c = CoreFacade.Instance.GetExpenseCategory (categories[i].Id);
				c.SortOrder = categories[i].SortOrder;
				categories[i] = c;
			}
			categories = categories.OrderBy (c => c.SortOrder).ToList ();

			return categories;
		}
	}
}

/*
 * Wraps the expense REST endpoints for the mobile client against the current target's base API
 * URL. Callback-style methods store their outcome in this instance's public properties and then
 * invoke the caller's Action, so results must be read only after the Action fires, checking
 * Exception and ErrorResponse first. Expense listing is paged: GetExpenses fetches offset 0, then
 * GetExpensesPaged calls itself with a growing offset, appending into the shared ExpenseRecords
 * list until its TotalCount is reached. Task-based methods return the server result directly, and
 * sending a report with records also persists the outcome through DataManager.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using Utilities = com.torrolix.mobile.core.Utilities;

namespace com.torrolix.mobile.core.SAL
{
	public class ExpenseParser 
	{
		// Response Data
		public ExpenseRecordList ExpenseRecords { get; set; }
		public ExpenseReportList ExpenseReports { get; set; }
		public ExpenseReport ExpenseReport { get; set; }
		public ExpenseRecord ExpenseRecord { get; set; }

		// Response - Preview
		public string PreviewHtml { get; set; }
		/// <summary>
		/// Raw response bytes of the same preview as PreviewHtml; both are set together, and only
		/// when the preview request succeeded with HTTP 200.
		/// </summary>
		public byte[] PreviewHtmlRaw { get; set; }

		/// <summary>
		/// Assigned only on failure paths; successful calls do not reset it, so a reused instance
		/// keeps the error from an earlier call.
		/// </summary>
		public Exception Exception { get; set; }
		// ERROR DESCRIPTION : Every API Response is encoded in Response object.
		public Response ErrorResponse { get; set; }

		static ExpenseParser ()
		{
		}

		public ExpenseParser ()
		{
			// Pre-created with an empty list so UpdateExpenseRecord and GetExpenseRecord can
			// append before any listing has run; GetExpenses replaces this object with the first
			// page it receives.
			ExpenseRecords = new ExpenseRecordList ();
			ExpenseRecords.ExpenseRecords = new List<ExpenseRecord> ();
		}

		public void GetExpenses( DateTime lastUpdate, Action action, int pageSize = 500) 
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			// DateTime.MinValue means no previous sync, so no changedSince filter is sent and the
			// full list is requested. SpecifyKind only relabels the value as UTC; it does not
			// shift the clock time.
			if( lastUpdate != DateTime.MinValue )
				parameters.Add( "changedSince", DateTime.SpecifyKind( lastUpdate, DateTimeKind.Utc ).ToString( "yyyy'-'MM'-'ddTHH':'mm':'ssZ" ) ) ; //This is the only ToString that gets correct dates without special client care

			// The flag is consumed here: it is cleared right after being added, so only this
			// listing run carries it. Because the same parameters dictionary is passed to every
			// following page, all pages of this run keep it.
			if (Utilities.LoginInfo.ExludeFromTransferredReports)
			{
				parameters.Add( "exludeFromTransferredReports", "true");
				Utilities.LoginInfo.ExludeFromTransferredReports = false;
			}
			parameters.Add( "includeAccountingData", "false" );
			parameters.Add( "includeCongestionBenefitRecords", "true" );
			parameters.Add( "includeFoodBenefitsRecords", "true" );
			parameters.Add( "includeFuelBenefitRecords", "true" );

			int curOffset = 0;

			// Keeps the offset step positive; with zero the offset below would stay at 0 and never
			// advance toward TotalCount.
			if( pageSize <= 0 ) 
			{
				pageSize = 500;
			}

			var parser = new RemoteParser <ExpenseRecord, ExpenseRecordList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);

			// Example with pageSize 500 and TotalCount 1200: offset 0 is fetched here, then
			// GetExpensesPaged fetches 500 and 1000, the last returning 200 records; the next
			// offset, 1500, is not below 1200, so the Action is invoked.
			parser.GetObjects("expenses", parameters, ()=> {
				if(parser.Exception == null)
				{
					// The first page replaces any earlier list, including the constructor's empty
					// one; later pages are appended to this object, and its TotalCount bounds the
					// whole run.
					ExpenseRecords = parser.Objects;
					// A short page is only logged; the offset still advances by pageSize, not by
					// the number of records received.
					if(parser.Objects.ExpenseRecords.Count != pageSize)
						Utilities.WriteLine("ExpenseParser::GetExpensesPaged - Expected {0} items but got {1}", pageSize, parser.Objects.ExpenseRecords.Count);

					if(parser.Objects.ExpenseRecords.Count > 0 )
					{
						curOffset += pageSize;
						if(curOffset < ExpenseRecords.TotalCount)
						{
							//Gets next batch
							GetExpensesPaged(parameters, action, pageSize, curOffset);
						}
						else
						{
							//All are loaded
							action.Invoke();
						}
					}else
					{
						// An empty first page ends the run at once, even if TotalCount reports
						// more records.
						action.Invoke();
					}
				}
				else
				{
					ErrorResponse = parser.ErrorResponse;
					ExpenseRecords = null;
					Exception = parser.Exception;
					action.Invoke();
				}
			}, false, pageSize, curOffset);
		}

		/// <summary>
		/// Fetches one page at pageOffset, appends it to the list GetExpenses started, and calls
		/// itself with the next offset while that offset is below ExpenseRecords.TotalCount.
		/// TotalCount comes from the first page's object, not from later responses. The Action
		/// fires on the last page, on an empty page or on an error. Expects ExpenseRecords to hold
		/// a list already.
		/// </summary>
		public void GetExpensesPaged( Dictionary<string, string> parameters, Action action, int pageSize = -1, int pageOffset = -1) 
		{
			var parser = new RemoteParser <ExpenseRecord, ExpenseRecordList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			parser.GetObjects("expenses", parameters, ()=> {
				if(parser.Exception == null)
				{
					if(parser.Objects.ExpenseRecords.Count > 0) 
					{
						ExpenseRecords.ExpenseRecords.AddRange(parser.Objects.ExpenseRecords);
						if(parser.Objects.ExpenseRecords.Count != pageSize)
							Utilities.WriteLine("ExpenseParser::GetExpensesPaged - Expected {0} items but got {1}", pageSize, parser.Objects.ExpenseRecords.Count);					
						pageOffset += pageSize;
						if(pageOffset < ExpenseRecords.TotalCount)
						{
							//Continue loading paged objects
							GetExpensesPaged(parameters, action, pageSize, pageOffset);
						}else
						{
							action.Invoke();
						}
					}else
					{
						action.Invoke();
					}
				}
				else
				{
					ErrorResponse = parser.ErrorResponse;
					// On failure the records gathered from earlier pages are dropped along with
					// the list.
					ExpenseRecords = null;
					Exception = parser.Exception;
					action.Invoke();
				}
			}, false, pageSize, pageOffset);
		}

		/// <summary>
		/// Posts a single record and keeps the server's returned copy in ExpenseRecord.
		/// </summary>
		public void AddExpenseRecord(ExpenseRecord expenseRecord, Action action)
		{
			var parser = new RemoteParser <ExpenseRecord, ExpenseRecordList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			parser.AddObject("expensereports", expenseRecord, ()=> {
				if(parser.Exception == null)
				{
					ExpenseRecord = parser.Object;
					action.Invoke();
				}
				else
				{
					ErrorResponse = parser.ErrorResponse;
					ExpenseRecord = null;
					Exception = parser.Exception;
					action.Invoke();
				}
			});
		}

		public void UpdateExpenseRecord(ExpenseRecord expenseRecord, Action action)
		{
			// Set before the request so ExpenseRecord holds the outgoing record while the call is
			// pending; it is then overwritten with the server copy on success or nulled on
			// failure.
			ExpenseRecord = expenseRecord;
			var parser = new RemoteParser <ExpenseRecord, ExpenseRecordList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			parser.UpdateObject("expenses", expenseRecord, ()=> {
				if(parser.Exception == null)
				{
					ExpenseRecord = parser.Object;
					// The updated copy is appended to the cached list, so a record already in that
					// list is not replaced but appears again.
					ExpenseRecords.ExpenseRecords.Add(parser.Object);
					action.Invoke();
				}
				else
				{
					ErrorResponse = parser.ErrorResponse;
					ExpenseRecord = null;
					Exception = parser.Exception;
					action.Invoke();
				}
			});
		}

		public void GetExpenseReports( DateTime lastUpdate, Action action )
		{
			//HTTP GET http://host/api/ json/expensereports?includeExpenseRecords=false&changedSince=2014-04-16T06:21:07Z&countBilling=true

			var parser = new RemoteParser <ExpenseReport, ExpenseReportList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);

			var parameters = new Dictionary<string, string>();
			// Same changedSince rule as GetExpenses: MinValue requests every report.
			if( lastUpdate != DateTime.MinValue )
				parameters.Add( "changedSince", DateTime.SpecifyKind( lastUpdate, DateTimeKind.Utc ).ToString( "yyyy'-'MM'-'ddTHH':'mm':'ssZ" ) );
			
			parameters.Add( "includeExpenseRecords", "false" );
			parameters.Add( "countBilling", "true" );
			
			parser.GetObjects( "expensereports", parameters, ()=>{
				if(parser.Exception == null)
				{
					ExpenseReports = parser.Objects;
					action.Invoke( );
				}else
				{
					ErrorResponse = parser.ErrorResponse;
					ExpenseReports = null;
					Exception = parser.Exception;
					action.Invoke( );
				}
			});
		}

		public void AddExpenseReport(ExpenseReport expenseReport, Action action )
		{
			var parser = new RemoteParser <ExpenseReport, ExpenseReportList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			parser.AddObject("expensereports", expenseReport, ()=>{
				if(parser.Exception == null)
				{
					ExpenseReport = parser.Object;
					action.Invoke( );
				}else
				{
					ErrorResponse = parser.ErrorResponse;
					ExpenseReport = null;
					Exception = parser.Exception;
					action.Invoke( );
				}
			});
		}

		/// <summary>
		/// Replaces ExpenseReport with the server's copy; no cached list is changed.
		/// </summary>
		public void UpdateExpenseReport(ExpenseReport expenseReport, Action action)
		{
			var parser = new RemoteParser <ExpenseReport, ExpenseReportList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);

			parser.UpdateObject("expensereports", expenseReport, ()=>{
				if(parser.Exception == null)
				{
					ExpenseReport = parser.Object;
					action.Invoke( );
				}else
				{
					ErrorResponse = parser.ErrorResponse;
					ExpenseReport = null;
					Exception = parser.Exception;
					action.Invoke( );
				}
			});
		}

		public void CreateExpenseReportPreview( PreviewExpenseReport expenseReport, Action action )
		{
			var parser = new RemoteParser <ExpenseReport, ExpenseReportList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			parser.DoPostObject("expensereports/preview", expenseReport, ()=>{
				// Success needs both no exception and HTTP 200. Any other status takes the failure
				// branch even without an exception, which sets Exception to null; the caller then
				// sees neither an error nor new preview content, and PreviewHtml keeps its old
				// value.
				if(parser.Exception == null && parser.StatusCode == HttpStatusCode.OK)
				{
					PreviewHtml = parser.Content;
					PreviewHtmlRaw = parser.RawBytes;
					action.Invoke( );
				}else
				{
					ErrorResponse = parser.ErrorResponse;
					ExpenseReport = null;
					Exception = parser.Exception;
					action.Invoke( );
				}
			});
		}

		/// <summary>
		/// Submits a report together with its records in one POST: the report is marked SEND,
		/// serialised, and given an expenseRecords array. A result with an Id counts as success and
		/// returns true; a null result or a null Id returns false. Request failures are rethrown to
		/// the awaiting caller through the completion source.
		/// </summary>
		public async Task<bool> SendExpenseReport(ExpenseReport expenseReport, IList<ExpenseRecord> expenseRecords)
		{
			var rv = new TaskCompletionSource<bool>();

			// This changes the caller's object as well, and it stays SEND even when the POST
			// fails.
			expenseReport.Status = StatusType.SEND;
			JObject or = JObject.FromObject(expenseReport);

			or["expenseRecords"] = JArray.FromObject( expenseRecords );

			var t =Helpers.DoPostObject ("expensereports", or);
			try{
				await t;
				ExpenseReport rslt = t.Result.ToObject<ExpenseReport>();
				if (rslt != null && rslt.Id != null) {
					//Foce report to be saved.
					DataManager.SaveExpenseReport(rslt);
					// Records are saved after the report and each is stamped with the
					// server-assigned report Id, so the stored records point at the stored report.
					foreach (ExpenseRecord record in expenseRecords) {
						record.ExpenseReportId = rslt.Id;
						DataManager.SaveExpenseRecord(record);
					}
					rv.SetResult(true);
				} else {
					rv.SetResult(false);
				}
			} catch (Exception e) {
				rv.SetException (e);
			}

			return await rv.Task;
		}

		/// <summary>
		/// Returns the parsed trip list; any failure, including from the request, surfaces as an
		/// exception when the returned task is awaited.
		/// </summary>
		public async Task<FleetManagementTripList> GetFleetManagementTrips( string expenseCategoryId )
		{
			var rv = new TaskCompletionSource<FleetManagementTripList>();
			try{
				Dictionary<string, string> parameters = new Dictionary<string, string>();
				parameters.Add( "expenseCategoryId", expenseCategoryId );
				var parser = new RemoteParser <FleetManagementTrip, FleetManagementTripList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
				var t = parser.GetObjects( "expenses/fleetmanagementtrips", parameters );
				await t;
				rv.SetResult( t.Result );
			}catch( Exception e ) {
				rv.SetException( e );
			}
			return await rv.Task;
		}

		//NOTE: If no Vehicle API plugin is installed return {} empty object.
		public async Task<string> GetFleetManagementTripOverviewURL( string expenseCategoryId, string tripId )
		{
			var rv = new TaskCompletionSource<string>();
			try{
				Dictionary<string, string> parameters = new Dictionary<string, string>();
				parameters.Add( "expenseCategoryId", expenseCategoryId );
				parameters.Add( "tripId", tripId );
				var t = Helpers.DoGet<JObject>( "expenses/fleetmanagementtripoverviewurl", parameters );
				await t;
				// When the server returns the empty object that the note above describes, there is
				// no url key and the cast yields null, so the caller gets null rather than an
				// exception.
				rv.SetResult( (string)t.Result["url"] );
			}catch( Exception e ) 
			{
				rv.SetException( e );
			}
			return await rv.Task;
		}

		public async Task<ExpenseRecord> GetExpenseRecord(string id)
		{
			var parser = new RemoteParser <ExpenseRecord, ExpenseRecordList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);

			var parameters = new Dictionary<string, string>();
			parameters.Add( "tagFormat", "full" ); //Gets the full array of tags
			var t = parser.GetObject( "expenses", id, parameters );
			await t;
			// The fetched record is also appended to the cached list when one exists, with no
			// check for an entry with the same Id. There is no try/catch here, so request failures
			// propagate to the caller.
			if(ExpenseRecords!= null && ExpenseRecords.ExpenseRecords != null){
				ExpenseRecords.ExpenseRecords.Add( t.Result );
			}
			return t.Result;
		}

		public async Task<ExpenseReport> GetExpenseReport(string id)
		{
			var parser = new RemoteParser <ExpenseReport, ExpenseReportList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);

			//HTTP GET http://host/api/ json/expensereports/tagFormat=full
			var parameters = new Dictionary<string, string>();
			parameters.Add( "tagFormat", "full" ); //Gets the full array of tags
			var t = parser.GetObject( "expensereports", id, parameters );
			await t;
			// As in GetExpenseRecord, the report is appended to the cached list when one exists,
			// and failures propagate to the caller.
			if(ExpenseReports!= null && ExpenseReports.ExpenseReports != null){
				ExpenseReports.ExpenseReports.Add( t.Result );
			}
			return t.Result;
		}

		/// <summary>
		/// Asks the server to send an already stored report by Id. An empty list means it was
		/// accepted without warnings. A 200 response whose result is "warnings" yields one UNKNOWN
		/// entry per warning text, and any other status yields a single INTERNAL entry. The
		/// returned task completes only when the callback passed to DoPut runs.
		/// </summary>
		public async Task<List<ValidateResponse>> SendExpenseReport(string id)
		{
			var resp = new List<ValidateResponse>();
			var tcs = new TaskCompletionSource<List<ValidateResponse>>();
			var parser = new RemoteParser <ExpenseRecord, ExpenseRecordList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);

			var parameters = new Dictionary<string, string>();
			string url = "expensereports/" + id + "/send";
			parameters.Add( "tagFormat", "full" ); //Gets the full array of tags
			parser.DoPut( url, ()=>
			{
			if(parser.StatusCode == HttpStatusCode.OK) //200
			{
				//Check result
				JObject j = JObject.Parse(parser.Content);
				// Example: a body of {"result":"warnings","warnings":["a &amp; b"]} produces one
				// entry whose text is "a & b" after HTML decoding; a 200 body with any other
				// result gives an empty list.
				if (j != null && j ["result"] != null && (string)j ["result"] == "warnings") {
					if (j ["warnings"] != null) {

						List<string> warnings;
						string jsonArr = j ["warnings"].ToString ();
						warnings = Helpers.deserializeAll<List<string>> (jsonArr);
						foreach (string warning in warnings) {
							string warn=HttpUtility.HtmlDecode(warning);
							resp.Add (new ValidateResponse { Error = ValidateResponse.ErrorCode.UNKNOWN, ErrorText = warn });
						}
						tcs.SetResult (resp);
					} else {
						tcs.SetResult (new List<ValidateResponse> ());
					}
				} else
					tcs.SetResult (new List<ValidateResponse> ());
			}
			else
			{
				// Prefers the exception message; without an exception the status code name is used
				// as the error text.
				if(parser.Exception != null)
				{
					resp.Add(new ValidateResponse { Error = ValidateResponse.ErrorCode.INTERNAL, ErrorText = parser.Exception.Message });
				}else
				{
					resp.Add(new ValidateResponse { Error = ValidateResponse.ErrorCode.INTERNAL, ErrorText = parser.StatusCode.ToString() });
				}
				tcs.SetResult (resp);
			}
			});
			return await tcs.Task;
		}

		/// <summary>
		/// Sends the query as q together with organizationId and returns the deserialised result
		/// list; failures are rethrown to the awaiting caller.
		/// </summary>
		public async Task<List<SearchRepresentationGuestsResult>> SearchRepresentationGuest(string query, string organizationId)
		{
			var tcs = new TaskCompletionSource<List<SearchRepresentationGuestsResult>>();

			try{
				Dictionary<string, string> parameters = new Dictionary<string, string>();
				parameters.Add( "organizationId", organizationId);
				parameters.Add("q", query);
				
				var t = Helpers.DoGet<List<SearchRepresentationGuestsResult>>( "/expenses/representation/guests", parameters );
				await t;
				var rv = t.Result;
				tcs.SetResult(rv);
			}catch(Exception e){
				tcs.SetException(e);
			}
			return await tcs.Task;
		}
	}
}

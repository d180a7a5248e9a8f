/*
 * Wraps card-transaction REST calls in callback-style methods that leave their outcome on this
 * instance's properties. Each method builds a fresh RemoteParser on the current target's base URL
 * and starts the request. In the completion callback it copies the result, or the exception and
 * error response, into the matching properties and then invokes the caller's action, so those
 * properties are meaningful only from that action onward. The async swap variant returns success
 * as a bool through a TaskCompletionSource instead.
 */
using System;
using System.Collections.Generic;
using com.torrolix.mobile.core.BL;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.SAL
{
	public class CardTransactionParser
	{
	
	
		public CardTransactionList CardTransactions { get; set; }
		public CardTransaction CardTransaction { get; set; }
		public Exception Exception { get; set; }
		public Response ErrorResponse { get; set; }

		public void GetCardTransactions (DateTime lastUpdate, Action action)
		{
			RemoteParser<CardTransaction, CardTransactionList> parser = new RemoteParser<CardTransaction, CardTransactionList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			Dictionary<String, String> queryParameters = new Dictionary<String, String> ();

			// DateTime.MinValue means there was no previous sync, so the changedSince filter is
			// left out and the full list is requested.
			if (lastUpdate != DateTime.MinValue) {
				// SpecifyKind only relabels the value as UTC without shifting it, so a time of
				// 14:30:05 is sent as ...T14:30:05Z, with T and Z written as literal characters.
				queryParameters.Add ("changedSince", DateTime.SpecifyKind(lastUpdate,DateTimeKind.Utc).ToString ("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
			}
			parser.GetObjects ("cardtransactions", queryParameters, () => {
				if (parser.Exception == null)
				{
					CardTransactions = parser.Objects;
				}
				else
				{
					ErrorResponse = parser.ErrorResponse;
					CardTransactions = null;
					Exception = parser.Exception;
				}
				action();

			}, false);
		}

		public void UpdateCardTransaction(CardTransaction cardTransaction, Action action)
		{

			RemoteParser<CardTransaction, CardTransactionList> parser = new RemoteParser<CardTransaction, CardTransactionList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			Dictionary<String, String> queryParameters = new Dictionary<String, String>();

			parser.UpdateObject("cardtransactions", cardTransaction, () =>
			{
				if (parser.Exception == null)
				{
					CardTransaction = parser.Object;
				}
				else
				{
					CardTransaction = null;
					Exception = parser.Exception;
				}
				action();

			});
			
		}

		public void SwapExpenseRecordForCardTransaction(ExpenseRecord existingRecord, ExpenseRecord selectedRecord, Action action)
		{
			if (existingRecord != null && existingRecord.ReceiptVerification != null && existingRecord.ReceiptVerification.CardTransaction != null)
			{
				var transaction = existingRecord.ReceiptVerification.CardTransaction;
				if (transaction != null)
				{
					var postParams = new Dictionary<string, string>();
					postParams.Add("transactionId", transaction.Id);
					postParams.Add("expenseFromId", existingRecord.Id);
					postParams.Add("expenseToId", selectedRecord.Id);
				
					var parser = new RemoteParser<ExpenseRecord, ExpenseRecordList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
					parser.DoPostParams("/expenses/swap", postParams, () =>
					{
						if (parser.Exception == null)
						{
							var responseCode = parser.StatusCode;
						}
						else
						{
							ErrorResponse = parser.ErrorResponse;
							Exception = parser.Exception;
						}
						action();
					});
					// Returning here keeps action from running twice: it runs once from the
					// callback, or once at the end when there is no card transaction to swap.
					return;
				}
			}
			action();
		}


		public async Task<bool> SwapExpenseRecordForCardTransactionAsync(ExpenseRecord existingRecord, ExpenseRecord selectedRecord)
		{

			TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();



			if (existingRecord != null && existingRecord.ReceiptVerification != null && existingRecord.ReceiptVerification.CardTransaction != null)
			{
				var transaction = existingRecord.ReceiptVerification.CardTransaction;
				if (transaction != null)
				{
					var postParams = new Dictionary<string, string>();
					postParams.Add("transactionId", transaction.Id);
					postParams.Add("expenseFromId", existingRecord.Id);
					postParams.Add("expenseToId", selectedRecord.Id);
					var task = Helpers.DoPost("/expenses/swap", postParams);
					
					try
					{
						await task;
						tcs.SetResult(!task.Result.IsException);
					}
					catch (Exception e)
					{
						tcs.TrySetException(e);
					}
					
				}
				

			}
			// This has no effect if a result or exception was already set above; it supplies false
			// only when the record carries no card transaction.
			tcs.TrySetResult(false);
			return await tcs.Task;
		}


	}

}

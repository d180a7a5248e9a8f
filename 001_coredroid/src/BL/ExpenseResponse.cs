/*
 * Mutable result of an expense operation: a success flag, a message, a description and the
 * affected ExpenseReport. Each is a plain field-backed property with no checks, and callers see it
 * through IExpenseResponse.
 */
namespace com.torrolix.mobile.core.BL
{
	internal class ExpenseResponse : IExpenseResponse
	{
		private bool _success;
		private string _message;
		private string _description;
		private ExpenseReport _report;

		public bool Success
		{
			get
			{
				return _success;
			}
			set
			{
				_success = value;
			}
		}

		public string Message
		{
			get
			{
				return _message;
			}
			set
			{
				_message = value;
			}
		}

		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
			}
		}

		public ExpenseReport Report
		{
			get
			{
				return _report;
			}
			set
			{
				_report = value;
			}
		}
	}
}

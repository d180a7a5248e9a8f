/*
 * Carries one page of expense records as read from JSON, together with the server's counts and its
 * current time.
 */
namespace com.torrolix.mobile.core.BL
{
	using System;
    using Newtonsoft.Json;
    using System.Collections.Generic;

	public class ExpenseRecordList
	{
		public ExpenseRecordList ()
		{
		}

        [JsonProperty("expenseRecords")]
        public List<ExpenseRecord> ExpenseRecords { get; set;}

        [JsonProperty("searchCount")]
        public int SearchCount { get; set;}

        [JsonProperty("totalCount")]
        public int TotalCount { get; set;}

        [JsonProperty("newCount")]
        public int NewCount { get; set;}

        /// <summary>
        /// Not nullable, so a response without serverTime leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("serverTime")]
        public DateTime ServerTime { get; set;}

    }
}

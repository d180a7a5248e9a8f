/*
 * Holds one expense report as exchanged in JSON through Newtonsoft attributes and kept as a
 * SQLite-Net row. Its custom field values and message are linked through SQLiteNetExtensions
 * relationships. Two values are derived from Status: IsEditable decides whether the report may
 * still change, and ReportStatus turns the status into a localized label with the external voucher
 * number appended.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using com.torrolix.mobile.core.SAL;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core.jint;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	public class ExpenseReport : BusinessEntityBase, IRemoteObject, IJintCustomFieldValueContract
	{
		[JsonProperty("id"), Indexed]
		public string Id { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("owner")]
		public string Owner { get; set; }
		/// <summary>
		/// StringEnumConverter makes the status travel in JSON as its member name rather than its
		/// number.
		/// </summary>
		[JsonProperty("status"), JsonConverter(typeof(StringEnumConverter))]
		public StatusType Status { get; set; }
		[JsonProperty("comment")]
		public string Comment { get; set; }
		[JsonProperty("organizationId")]
		public string OrganizationId { get; set; }
		[JsonProperty("lastUpdated")]
		public DateTime LastUpdated { get; set; }
		[JsonProperty("dateCreated")]
		public DateTime DateCreated { get; set; }
		[JsonProperty("recipients")]
		public string Recipients { get; set; }
		[JsonProperty("costCenterId")]
		public string CostCenterId { get; set; }
		[JsonProperty("projectId")]
		public string ProjectId { get; set; }
		/// <summary>
		/// Sent, Paid and the period dates are non-nullable, so when the JSON leaves one out it
		/// keeps default(DateTime), which is DateTime.MinValue.
		/// </summary>
		[JsonProperty("sent")]
		public DateTime Sent { get; set; }
		[JsonProperty("paid")]
		public DateTime Paid { get; set; }
		[JsonProperty("periodStart")]
		public DateTime PeriodStart { get; set; }
		[JsonProperty("periodEnd")]
		public DateTime PeriodEnd { get; set; }
		[JsonProperty("isFtg")]
		public Boolean IsFtg { get; set; }
		[JsonProperty("hasRejectedExpenseRecords")]
		public bool HasRejectedExpenseRecords { get; set; }
		[JsonProperty("billingArrivedAndIsCompleted")]
		public bool BillingArrivedAndIsCompleted { get; set; }
		[JsonProperty("bankIconUrl")]
		public string BankIconUrl { get; set; }
		/// <summary>
		/// OneToMany and OneToOne are SQLiteNetExtensions relationships, loaded and saved through
		/// that library's WithChildren calls rather than plain SQLite-Net reads and writes.
		/// </summary>
		[JsonProperty("customFields"), OneToMany]
		public List<CustomFieldValue> CustomFieldValues { get; set; }
		[JsonProperty("externalVoucherNumber")]
		public string ExternalVoucherNumber { get; set; }
		[JsonProperty("message"), OneToOne]
		public Message Message { get; set; }

		/// <summary>
		/// A report is editable in PREPERATION or NORMAL, and in APPROVAL only when
		/// HasRejectedExpenseRecords is set. For example, APPROVAL with no rejected records returns
		/// false, as does every other status.
		/// </summary>
		public bool IsEditable()
		{
			if (this.Status == StatusType.PREPERATION || 
			    this.Status == StatusType.NORMAL || 
			    (this.Status == StatusType.APPROVAL && this.HasRejectedExpenseRecords))
				return true;
			return false;
		}

		// A report of the person's own (default) organization holds personal expenses.
		[JsonIgnore, Ignore]
		public bool IsPersonal => CoreFacade.Instance.GetOrganization(OrganizationId)?.IsDefault == true;

		/// <summary>
		/// JsonIgnore and Ignore keep this derived text out of both the JSON and the table, and the
		/// empty setter accepts and drops any assignment.
		/// </summary>
		[JsonIgnore, Ignore]
		public string ReportStatus
		{
			get {
				var status = string.Empty;
				switch (this.Status) {
					case StatusType.APPROVAL:
						status = StringResourceAccessor.GetString("REPORT_STATUS_APPROVAL", null);
						break;
					case StatusType.APPROVED:
						status = StringResourceAccessor.GetString("REPORT_STATUS_APPROVED", null);
						break;
					case StatusType.ERROR:
						status = StringResourceAccessor.GetString("REPORT_STATUS_ERROR", null);
						break;
					case StatusType.REJECTED:
						status = StringResourceAccessor.GetString("REPORT_STATUS_REJECTED", null);
						break;
					case StatusType.SEND:
						status = StringResourceAccessor.GetString("REPORT_STATUS_SEND", null);
						break;
					case StatusType.SENT:
						status = StringResourceAccessor.GetString("REPORT_STATUS_SENT", null);
						break;
					case StatusType.TRANSFER:
						status = StringResourceAccessor.GetString("REPORT_STATUS_TRANSFER", null);
						break;
					case StatusType.PAID:
						status = StringResourceAccessor.GetString("REPORT_STATUS_PAID", null);
						break;
					case StatusType.READY_TO_SEND:
						status = StringResourceAccessor.GetString("READY_TO_SEND", null);
						break;
					// Statuses without a case, such as PREPERATION or NORMAL, give an empty label.
					default:
						status = string.Empty;
						break;
				}
				// The voucher number is added only when a label was found. SENT with voucher V1
				// gives the SENT text followed by " (V1)", while an unmatched status stays empty
				// even when a voucher is set.
				if (status.Length > 0 && !String.IsNullOrEmpty(this.ExternalVoucherNumber))
				{
					status += String.Format(" ({0})", this.ExternalVoucherNumber);
				}
				return status;
			}
			set {}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Xunit;

namespace Torrolix.Tests
{
	public class CoreTests
	{
		[Fact]
		public void ReceiptIsStoredWithItsChildrenAndReadBack()
		{
			var id = Guid.NewGuid().ToString("N");
			var receipt = new Receipt
			{
				Id = id,
				StoreName = "Coffee House",
				Status = StatusType.NORMAL,
				Content = new List<Content> { new Content { Id = "c1", FileName = "receipt.jpg", Type = Content.AttachmentType.RECEIPT } },
				CustomFieldValues = new List<CustomFieldValue> { new CustomFieldValue { Id = "v1", FieldDefinitionId = "project", StringValue = "P-7" } }
			};

			CoreFacade.Instance.AddReceipt(receipt, doUpload: false);
			var read = CoreFacade.Instance.GetReceipt(id);

			Assert.Equal("Coffee House", read.StoreName);
			Assert.Equal("receipt.jpg", Assert.Single(read.Content).FileName);
			Assert.Equal("P-7", Assert.Single(read.CustomFieldValues).StringValue);
		}
	}
}

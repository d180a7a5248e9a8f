/*
 * Lists the calls a host offers to a script: property and status changes, external receipt
 * loading, confirmation, and JSON output.
 */
namespace com.torrolix.mobile.core.jint
{
	public interface IJintScriptCallback
	{
        bool BeforePropertyChanged(object[] definitions);

        void PropertyChanged(object[] definitions);

        void PropertyStatusChanged(object[] definitions);

        void ExternalReceiptLoaded(object receipt);

        void Confirm(string definitionId, string dialogText);

		/// <summary>
		/// Both flags have defaults, so a bare call means includeImages false and
		/// populateContainerObject true.
		/// </summary>
		string JsonIfyContainer(bool includeImages = false, bool populateContainerObject = true);
	}
}

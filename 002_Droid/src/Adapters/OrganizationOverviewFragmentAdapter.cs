/*
 * Gives a view pager one header fragment per organization, building each one from the list entry
 * at the requested position.
 */
namespace com.torrolix.mobile.droid.Adapters
{
	using System.Collections.Generic;

	using Android.OS;
	using Android.Support.V4.App;

	using com.torrolix.mobile.core;
	using com.torrolix.mobile.core.BL;

	public class OrganizationOverviewFragmentAdapter : FragmentStatePagerAdapter
	{
		public OrganizationOverviewFragmentAdapter(FragmentManager fm, System.Collections.Generic.IList<Organization> organizations) : base(fm)
		{
			_orgs = organizations;
		}

		#region Public Fields

		/// <summary>
		/// The constructor replaces this initial empty list with its argument, and the
		/// Organizations property can swap it later.
		/// </summary>
		public IList<Organization> _orgs = new List<Organization>();

		public IList<Organization> Organizations
		{
			get
			{
				return _orgs;
			}

			set
			{
				_orgs = value;
			}
		}
		#endregion

		#region Public Methods

		public override int Count
		{
			get { return _orgs.Count; }
		}

		public override Android.Support.V4.App.Fragment GetItem(int position)
		{
			// The pager asks for positions from 0 to Count - 1, so each organization gets exactly
			// one OrganizationHeaderFragment.
			return OrganizationHeaderFragment.NewInstance(_orgs[position]);
		}
		#endregion
	}
}

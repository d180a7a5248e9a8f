/*
 * Holds a name and an id as a mutable pair of strings; both start as empty strings rather than
 * null, and the setters accept any value.
 */
namespace com.torrolix.mobile.droid
{
		public class OrgnameAndId
		{
				protected string _name;
				protected string _id;

				public OrgnameAndId()
				{
						_name = "";
						_id = "";
				}

				public string Name
				{
						get
						{ 
								return _name;
						}
						set
						{
								this._name = value;
						}
				}

				public string Id
				{
						get
						{ 
								return _id;
						}
						set
						{
								this._id = value;
						}
				}	
 
		}
}

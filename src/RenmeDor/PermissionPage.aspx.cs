/*
 * Base page that moves object permissions between the object-policy table and a permission grid.
 * LoadPermissions reads each policy row for an object, decodes its packed permission value into
 * six states and adds one grid row per member. SavePermissions can queue a delete of all the
 * object's policies, then queues one policy per grid row, plus a member update for users and
 * groups. Jobs are only added to the batch runner here.
 */
using System;
using System.Data;
using System.Data.OleDb;

namespace RenmeDor
{
	public class PermissionPage : BasePage
	{
		protected virtual void LoadPermissions( int objectId, OleDbConnection connection, WebUI.PermissionConfig perm )
		{
			OleDbDataReader iterator = null;
			try
			{
				DataLayer.ObjectPolicy policy = new DataLayer.ObjectPolicy();
				policy.Connection = connection;
				iterator = policy.ExecuteReader( string.Format( "ObjectId = {0}", objectId ) );
				// The grid is cleared only after the query has returned a reader, so a failed
				// query leaves the old rows.
				perm.Items.Rows.Clear();
				while ( iterator.Read() )
				{
					// Decode the permission value
					DataLayer.PermissionState read, execute, export, write, write2, del;
					DataLayer.ObjectPolicy.DecodePermission( (int) iterator["Permission"], out read, out execute, out export, out write, out write2, out del );

					// Add permission item
					DataLayer.SecurityMemberType memberType = ( DataLayer.SecurityMemberType ) iterator["MemberType"];
					// Users show their member name; groups and roles show the role name, written
					// as "Company\Role" when the grid asks for company names.
					string memberName = memberType == DataLayer.SecurityMemberType.User ?
						iterator["MemberName"].ToString() :
						( perm.IsShowCompanyName ? string.Format( "{0}\\{1}", iterator["CompanyName"], iterator["RoleName"] ) : iterator[ "RoleName" ].ToString() );
					perm.AddItem( iterator["MemberId"], DataLayer.Role.LocalizeRoleName( ( int ) iterator["MemberId"], memberName ), memberType.ToString(), read, execute, export, write, write2, del );
				}
			}
			finally
			{
				// Closes the reader even when decoding or adding a row throws.
				Utility.CloseReader( iterator );
			}
		}

		protected virtual void SavePermissions( int objectId, DataLayer.BatchRunner br, WebUI.PermissionConfig perm, bool deleteBeforeSave )
		{
			// Queued before any per-row job, so in the batch it comes ahead of the new policies.
			if ( deleteBeforeSave )
			{
				// Delete all object policies first
				DataLayer.ObjectPolicy policy = new DataLayer.ObjectPolicy();
				policy.CustomCriteria = string.Format( "ObjectId = {0}", objectId );
				policy.JobType = DataLayer.BatchJobType.Delete;
				br.Add( policy );
			}

			foreach ( DataRow r in perm.Items.Rows )
			{
				// Get the membership type
				DataLayer.SecurityMemberType memberType = DataLayer.SecurityMemberType.User;
				// An unrecognised type string falls back to User.
				switch ( r["Type"].ToString() )
				{
					case "User": memberType = DataLayer.SecurityMemberType.User; break;
					case "Group": memberType = DataLayer.SecurityMemberType.Group; break;
					case "Role": memberType = DataLayer.SecurityMemberType.Role; break;
				}

				// Create the membership
				DataLayer.SecurityMember member = null;
				// Roles get no member record; users and groups get an update job flagged to ignore
				// transaction errors.
				if ( memberType != DataLayer.SecurityMemberType.Role )
				{
					member = new DataLayer.SecurityMember();
					member.Id = Convert.ToInt32( r["Key"] );
					member.Name = r["Name"].ToString();
					member.MemberType = memberType;
					member.JobType = DataLayer.BatchJobType.Update;
					member.IgnoreTransactionError = true;
					br.Add( member );
				}

				// Create the object policy
				DataLayer.ObjectPolicy policy = new DataLayer.ObjectPolicy();
				policy.ObjectId = objectId;
				// A role's id comes straight from the row key; for users and groups it is the same
				// key, taken through the member record.
				policy.MemberId = ( memberType == DataLayer.SecurityMemberType.Role ? Convert.ToInt32( r["Key"] ) : member.Id );
				policy.MemberType = memberType;
				policy.EncodePermission( (DataLayer.PermissionState) r["read"], (DataLayer.PermissionState) r["execute"], (DataLayer.PermissionState) r["export"],
										(DataLayer.PermissionState) r["write"], (DataLayer.PermissionState) r["write2"], (DataLayer.PermissionState) r["delete"] );
				policy.JobType = DataLayer.BatchJobType.Update;
				br.Add( policy );
			}
		}

	}
}

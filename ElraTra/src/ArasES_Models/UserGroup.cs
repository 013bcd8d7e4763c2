using System;
using System.Collections.Generic;
using System.Linq;

namespace ArasES_Models
{
	/// <summary>
	/// A group of users allowed to see the same documents; its code stands in the documents' aes_can_disc.
	/// </summary>
	public class UserGroup
	{
		public string Id { get; }
		public int Code { get; }
		public List<int> Users { get; }
		public bool IsActive { get; set; }

		public UserGroup(int code, List<int> users) : this(Guid.NewGuid().ToString("N").ToUpperInvariant(), code, users)
		{
		}

		public UserGroup(string id, int code, List<int> users)
		{
			Id = id;
			Code = code;
			Users = users;
		}

		/// <summary>
		/// Compares as sets, so order and duplicates don't matter: {1,2,2} equals {2,1}. A null
		/// list never matches.
		/// </summary>
		public bool EqualUsers(List<int> users)
		{
			return users != null && new HashSet<int>(Users).SetEquals(users);
		}
	}
}

/*
 * Keeps two process-wide singleton caches backed by Solr through SolrHelper. UserGroupsStorage
 * holds user groups loaded page by page and hands out group codes. UsersStorage maps user ids to
 * integer codes in one of two ways. NewCode commits a code at once by sending a user record
 * document. TryCalcNewCode only reserves a code and stacks the document; FlushUsersDocuments later
 * drains the stack, and PushTempUsers moves the reserved codes into the committed map. Init must
 * run before any call that reaches Solr, since the helper field is null until then.
 */
using ArasES_Models;
using MimeVio.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace ElraBex
{
    #region User Groups

    public class UserGroupsStorage
    {
        private static readonly Lazy<UserGroupsStorage> lazy = new Lazy<UserGroupsStorage>(() => new UserGroupsStorage());

        public static UserGroupsStorage Instance => lazy.Value;

        private SolrHelper solrHelper;
        public List<UserGroup> UserGroups { get; }
        /// <summary>
        /// Highest group code known so far; new groups take the next value, and it is only read or
        /// changed under lockObject.
        /// </summary>
        private int lastUserGroupId;
        private object lockObject = new object();

        private UserGroupsStorage()
        {
            UserGroups = new List<UserGroup>();
            lastUserGroupId = 0;
        }

        public void Init(SolrHelper helper)
        {
            solrHelper = helper;
        }

        /// <summary>
        /// Pages through Solr in batches of 10, using the number of groups loaded so far as the
        /// offset, and stops at the first empty page. For 23 groups the offsets are 0, 10, 20 and
        /// 23, and the last call returns nothing.
        /// </summary>
        public void Reload()
        {
            lock (lockObject)
            {
                UserGroups.Clear();
                List<UserGroup> groups = null;
                
                do
                {
                    groups = solrHelper.GetUserGroups(UserGroups.Count, 10);
                    UserGroups.AddRange(groups);
                }
                while (groups.Any());

                lastUserGroupId = UserGroups.Any() ? UserGroups.Max(x => x.Code) : 0;
            }
        }

        /// <summary>
        /// Reuses the first cached group whose users match through EqualUsers; otherwise takes the
        /// next code, for example 8 after 7. The new group is sent to Solr before it is cached.
        /// Either way the group is marked active and its code returned.
        /// </summary>
        public int GetGroupId(List<int> users)
        {
            UserGroup group;
            int groupId;

            lock (lockObject)
            {
                group = UserGroups.FirstOrDefault(x => x.EqualUsers(users));

                if (group == null)
                {
                    groupId = ++lastUserGroupId;
                    group = new UserGroup(groupId, users);

                    solrHelper.AddUserGroup(group);
                    UserGroups.Add(group);
                }

                group.IsActive = true;
                groupId = group.Code;
            }

            return groupId;
        }

        /// <summary>
        /// Returns null when no cached group has this code; a group that is found is marked active
        /// as a side effect.
        /// </summary>
        public UserGroup GetGroupById(int id)
        {
            UserGroup group;

            lock (lockObject)
            {
                group = UserGroups.FirstOrDefault(x => x.Code == id);

                if (group != null)
                {
                    group.IsActive = true;
                }
            }

            return group;
        }

        /// <summary>
        /// Removes the groups from Solr first, then from the cached list, all under the same lock
        /// as lookups.
        /// </summary>
        public void RemoveUserGroups(List<UserGroup> userGroups)
        {
            Helper.ThrowIfNull(userGroups, nameof(userGroups));

            lock (lockObject)
            {
                solrHelper.RemoveUserGroups(userGroups);

                foreach (var group in userGroups)
                {
                    UserGroups.Remove(group);
                }
            }
        }
    }

    #endregion

    public sealed class UsersStorage
    {
        private static readonly Lazy<UsersStorage> lazy = new Lazy<UsersStorage>(() => new UsersStorage());
        public const string WorldPermissions = "World";
        /// <summary>
        /// Upper bound on how many documents one FlushUsersDocuments call returns.
        /// </summary>
        public const int Paging = 2000;
        public static UsersStorage Instance => lazy.Value;
        private object lockObject;
        /// <summary>
        /// Committed id-to-code map, while temporaryUsers holds codes that are reserved but not yet
        /// moved in by PushTempUsers.
        /// </summary>
        private ConcurrentDictionary<string, int> users;
        private ConcurrentDictionary<string, int> temporaryUsers;
        private ConcurrentStack<Document> usersDocuments;
        private SolrHelper solrQueueHelper;
        /// <summary>
        /// Highest committed code, with -1 meaning none. New codes are topCodeValue +
        /// temporaryUsers.Count + 1, which skips past codes already reserved.
        /// </summary>
        private int topCodeValue;
        private readonly string codeFieldName;
        private readonly string queueTypeFieldName;

        public string QueueTypeFieldName
        {
            get { return queueTypeFieldName; }
        }

        public string CodeFieldName
        {
            get { return codeFieldName; }
        }

        public UsersStorage()
        {
            codeFieldName = MimeVio.Common.Utils.MapFieldName("code", "integer", false);
            queueTypeFieldName = MimeVio.Common.Utils.MapFieldName("queue_type", "string", false);
            users = new ConcurrentDictionary<string, int>();
            temporaryUsers = new ConcurrentDictionary<string, int>();
            usersDocuments = new ConcurrentStack<Document>();
            lockObject = new object();
            topCodeValue = -1;
        }

        public void Init(SolrHelper solrHelper)
        {
            solrQueueHelper = solrHelper;
        }

        /// <summary>
        /// Returns an existing committed code unchanged. Otherwise it commits a new one and sends
        /// its record to Solr; if the send fails the entry is removed and FieldAccessException is
        /// thrown. Example: top 4 with two reserved codes (5, 6) gives 7, and top becomes 5.
        /// </summary>
        public int NewCode(string id)
        {
            int newCode;
            lock (lockObject)
            {
                newCode = GetCode(id);
                if (newCode < 0)
                {
                    bool result = false;
                    if (users.TryAdd(id, topCodeValue + temporaryUsers.Count + 1))
                    {
                        newCode = users[id];
                        Document doc = new Document(id);
                        doc.AddProperty(queueTypeFieldName, "UserRecord");
                        doc.AddProperty(codeFieldName, newCode);
                        result = solrQueueHelper.SendSolrUpdate(doc);
                        if (!result)
                        {
                            users.TryRemove(id, out newCode);
                        }
                    }

                    if (result)
                    {
                        topCodeValue++;
                        return newCode;
                    }
                    throw new FieldAccessException("users");
                }
            }
            return newCode;
        }

        /// <summary>
        /// Reads only committed codes, without locking; -1 means the id is unknown, and temporary
        /// codes are not seen.
        /// </summary>
        public int GetCode(string id)
        {
            int code;
            if (users.TryGetValue(id, out code))
            {
                return code;
            }
            return -1;
        }

        /// <summary>
        /// Pops at most Paging documents, most recently pushed first, into an array sized from the
        /// count read beforehand. It returns an empty list when the stack is empty.
        /// </summary>
        public List<Document> FlushUsersDocuments()
        {
            int flushCount = usersDocuments.Count > Paging ? Paging : usersDocuments.Count;
            var usersListDocuments = new Document[flushCount];
            if (flushCount > 0)
            {
                usersDocuments.TryPopRange(usersListDocuments);
            }

            return new List<Document>(usersListDocuments);
        }

        /// <summary>
        /// A committed code wins. Otherwise it reuses or reserves a temporary code, and it pushes a
        /// new record document every time it reaches that branch, even when the code already
        /// existed.
        /// </summary>
        public int TryCalcNewCode(string id)
        {
            lock (lockObject)
            {
                int code = GetCode(id);
                if (code >= 0)
                    return code;

                if (temporaryUsers.TryGetValue(id, out code) || temporaryUsers.TryAdd(id, topCodeValue + temporaryUsers.Count + 1))
                {
                    code = temporaryUsers[id];
                    Document doc = new Document(id);
                    doc.AddProperty(queueTypeFieldName, "UserRecord");
                    doc.AddProperty(codeFieldName, code);
                    usersDocuments.Push(doc);
                    return code;
                }
                else
                {
                    throw new FieldAccessException("users");
                }
            }
        }

        /// <summary>
        /// Moves each document's id from temporary to committed and raises topCodeValue once per
        /// document. It throws FieldAccessException if an id is not reserved or is already
        /// committed; documents handled before the throw stay moved.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "temporaryUsers")]
        public void PushTempUsers(List<Document> documents)
        {
            Helper.ThrowIfNull(documents, nameof(documents));

            lock (lockObject)
            {
                foreach (var doc in documents)
                {
                    int code;
                    if (!temporaryUsers.TryRemove(doc.sId, out code))
                    {
                        throw new FieldAccessException("temporaryUsers");
                    }
                    if (users.TryAdd(doc.sId, code))
                    {
                        topCodeValue++;
                    }
                    else
                    {
                        throw new FieldAccessException("users");
                    }
                }
            }
        }

        /// <summary>
        /// Leaves topCodeValue unchanged, so it lags until CalculateTopCodeValue recomputes it.
        /// </summary>
        public bool AddUser(string id, int code)
        {
            return users.TryAdd(id, code);
        }

        /// <summary>
        /// Sets topCodeValue to the largest committed code, for example 9 from codes 3, 9 and 5.
        /// When the map is empty the current value is kept.
        /// </summary>
        public void CalculateTopCodeValue()
        {
            if (users.Count > 0)
            {
                topCodeValue = users.Aggregate((leftUser, rightUser) => leftUser.Value > rightUser.Value ? leftUser : rightUser).Value;
            }
        }

        /// <summary>
        /// Brings the store back to its constructed state, with no codes and top at -1.
        /// </summary>
        public void ClearUserCodes()
        {
            users.Clear();
            temporaryUsers.Clear();
            usersDocuments.Clear();
            topCodeValue = -1;
        }
    }
}

using System.Xml.Serialization; 
using System.Collections.Generic;


namespace Brimerel.Prometheus.Privileges
{
    #region RoleItemList

    /// <summary>
    /// A list of items holding timeout informations for roles
    /// </summary>
    public class RoleItemContainer : Dictionary<string, System.DateTime>
    {
        private string m_currentRole = "";

        /// <summary>
        /// Creates a new role item list
        /// </summary>
        public RoleItemContainer() 
            : base(System.StringComparer.InvariantCultureIgnoreCase)
        {
        }

        public string CurrentRole
        {
            get { return m_currentRole; }
            // Null becomes an empty string, and surrounding whitespace is removed.
            set { m_currentRole = (value??"").Trim(); }
        }

        /// <summary>
        /// Copies the element of this container into the given array
        /// </summary>
        public void CopyTo(RoleItem[] array, int arrayIndex)
        {
            // There is no bounds check. The array needs Count free slots from arrayIndex on, or an
            // IndexOutOfRangeException is thrown.
            foreach (KeyValuePair<string, System.DateTime> pair in this)
            {
                array[arrayIndex++] = new RoleItem(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Returns this container as array
        /// </summary>
        public RoleItem[] ToRoleItemArray()
        {
            List<RoleItem> list = new List<RoleItem>();

            foreach (KeyValuePair<string, System.DateTime> pair in this)
            {
                list.Add(new RoleItem(pair.Key, pair.Value));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Adds the given role item to this container
        /// </summary>
        public void Add(RoleItem item)
        {
            // A privilege already present under any casing throws ArgumentException.
            base.Add(item.Privilege, item.Timeout);
        }

        /// <summary>
        /// Tries to return the timeout information for the given role
        /// </summary>
        /// <param name="role">role to get information for</param>
        /// <param name="item">information object</param>
        public bool TryGetValue(string role, out RoleItem item)
        {
            foreach (KeyValuePair<string, System.DateTime> pair in this)
            {
                // Same comparison as the dictionary's comparer. The returned item keeps the stored
                // key's casing, and a null role never matches.
                if (System.String.Equals(role, pair.Key, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    item = new RoleItem(pair.Key, pair.Value);
                    return true;
                }
            }
            item = null;
            return false;
        }
    }
    #endregion
}

/*
 * Represents one node of a menu tree: its own Id, an optional ParentId, a ComID, a display Name, a
 * NavigateUrl, an IsPub flag, an integer Priority and a PermissionCode, plus links up through
 * ParentMenu and down through ChildMenus. Every property is a virtual get/set pair over a private
 * field with no validation. ParentId, ParentMenu and ChildMenus are stored independently, so
 * setting one never updates the others, and whatever builds the tree must keep them consistent
 * itself.
 */
using System;
using System.Collections.Generic;

namespace EInvoice.Core.Domain
{
    public class Menu
    {
        private int _Id;

        /// <summary>
        /// Nullable, so a menu can exist with no parent id at all; nothing here checks that it
        /// matches ParentMenu.Id.
        /// </summary>
        private System.Nullable<int> _ParentId;

        private int _ComID;

        private string _Name;

        private string _NavigateUrl;

        private bool _IsPub;

        /// <summary>
        /// Stored as given; this class never sorts ChildMenus by this value.
        /// </summary>
        private int _Priority;

        private Menu _ParentMenu;

        private string _PermissionCode;

        public virtual int Id
        {
            get
            {
                return _Id;
            }
            set
            {
                _Id = value;
            }
        }

        public virtual System.Nullable<int> ParentId
        {
            get
            {
                return _ParentId;
            }
            set
            {
                _ParentId = value;
            }
        }

        public virtual int ComID
        {
            get
            {
                return _ComID;
            }
            set
            {
                _ComID = value;
            }
        }

        public virtual string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        public virtual string NavigateUrl
        {
            get
            {
                return _NavigateUrl;
            }
            set
            {
                _NavigateUrl = value;
            }
        }

        public virtual bool IsPub
        {
            get
            {
                return _IsPub;
            }
            set
            {
                _IsPub = value;
            }
        }

        public virtual int Priority
        {
            get
            {
                return _Priority;
            }
            set
            {
                _Priority = value;
            }
        }

        public virtual Menu ParentMenu
        {
            get
            {
                return _ParentMenu;
            }
            set
            {
                _ParentMenu = value;
            }
        }

        public virtual string PermissionCode
        {
            get
            {
                return _PermissionCode;
            }
            set
            {
                _PermissionCode = value;
            }
        }

        /// <summary>
        /// Starts as an empty list, so a new menu can be enumerated or appended to at once; the
        /// setter can still replace it with null.
        /// </summary>
        private IList<Menu> _ChildMenus = new List<Menu>();

        public virtual IList<Menu> ChildMenus
        {
            get
            {
                return _ChildMenus;
            }
            set
            {
                _ChildMenus = value;
            }
        }


    }
}

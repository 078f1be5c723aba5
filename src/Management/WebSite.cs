/*
 * Holds plain data about a web site, its virtual directories and its application pools, each
 * deriving from IISNodeBase. The classes contain no logic: each property only stores or returns
 * its backing field. A WebSite refers to its root VirtualDirectory object but lists other
 * directories only as strings, while a VirtualDirectory names its site and pool by string rather
 * than by reference.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

namespace Simple.Management
{
    public class WebSite:IISNodeBase
    {
        private object[] _serverBindings;


        /// <summary>
        /// The setter keeps the caller's array itself, not a copy, so later changes to that array
        /// show through this property; it is null until set.
        /// </summary>
        public object[] ServerBindings
        {
            get
            {
                return _serverBindings;
            }
            set
            {
                _serverBindings = value;
            }
        }

        private VirtualDirectory  _root;

        public VirtualDirectory Root
        {
            get
            {
                return _root;
            }
            set
            {
                _root = value;
            }
        }
            
        /// <summary>
        /// Null until assigned; the setter stores the caller's list reference, so adds or removes
        /// made elsewhere appear here too.
        /// </summary>
        private List<string> _virtualDirList;
        public List<string> VirtualDirList
        {
            get
            {
                return _virtualDirList;
            }
            set
            {
                _virtualDirList = value;
            }
        }
    }

    public class VirtualDirectory:IISNodeBase
    {
        private string _physicalPath;

        public string PhysicalPath
        {
            get
            {
                return _physicalPath;
            }
            set
            {
                _physicalPath = value;
            }
        }

        private string _webSiteName;

        public string WebSiteName
        {
            get
            {
                return _webSiteName;
            }
            set 
            {
                _webSiteName = value;
            }
        }


        private string _appPooleName;

        public string AppPoolName
        {
            get
            {
                return _appPooleName;
            }
            set
            {
                _appPooleName = value;
            }
        }

        /// <summary>
        /// The three access flags default to false, so a new VirtualDirectory reads as having none
        /// of them set until they are assigned.
        /// </summary>
        private bool _accessExecute;

        public bool AccessExecute
        {
            get 
            {
                return _accessExecute;
            }
            set
            {
                _accessExecute = value;
            }
        }

        private bool _accessRead;

        public bool AccessRead
        {
            get
            {
                return _accessRead;
            }
            set
            {
                _accessRead = value;
            }
        }
        private bool _accessWrite;

        public bool AccessWrite
        {
            get
            {
                return _accessWrite;
            }
            set
            {
                _accessWrite = value;
            }
        }


        private string _defaultDoc;

        public string DefaultDoc
        {
            get
            {
                return _defaultDoc;
            }
            set
            {
                _defaultDoc = value;
            }
        }
        
    }

    public class AppPool:IISNodeBase
    {
        /// <summary>
        /// Stored as given with no check, so zero or negative counts are kept unchanged.
        /// </summary>
        private int _appCount;

        public int AppCount
        {
            get
            {
                return _appCount;
            }
            set
            {
                _appCount = value;
            }
        }
    }
}

/*
 * Abstract base holding a System.DirectoryServices entry alongside name, path and status strings
 * as plain get/set properties; nothing ties the strings to the entry, so callers must keep them in
 * step.
 */
using System.DirectoryServices;

namespace Simple.Management {
	public abstract class IISNodeBase {
		private DirectoryEntry _DirEntry;

		private string _Name;

		private string _IIsPath;

		private string _Status;

		public DirectoryEntry DirEntry {
			get { return _DirEntry; }
			set { _DirEntry = value; }
		}

		public string Name {
			get { return _Name; }
			set { _Name = value; }
		}

		public string IIsPath {
			get { return _IIsPath; }
			set { _IIsPath = value; }
		}

		public string Status {
			get { return _Status; }
			set { _Status = value; }
		}
	}
}

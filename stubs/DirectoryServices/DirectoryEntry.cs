// Stand-in for System.DirectoryServices.DirectoryEntry (ADSI), which works only on Windows.
// IIS://SERVER/W3SVC/1/ROOT is the folder $ADSI_STORE/IIS/SERVER/W3SVC/1/ROOT; its SchemaClassName and
// properties are Name=Value lines in the file entry.ini inside it, and its children are its subfolders.
// A committed FileShare under WinNT://SERVER/LanmanServer is a link \\SERVER\name in the current folder.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
	public class DirectoryEntry : IDisposable
	{
		static readonly string _entryFileName = "entry.ini";

		private string _path;
		private bool _isNew;
		private PropertyCollection _properties;

		public DirectoryEntry(string path)
		{
			_path = path;
		}

		internal DirectoryEntry(string path, string schemaClassName) : this(path)
		{
			_isNew = true;
			_properties = new PropertyCollection();
			_properties["SchemaClassName"].Value = schemaClassName;
		}

		public string Path
		{
			get { return _path; }
		}

		public string Name
		{
			get { return _path.Substring(_path.LastIndexOf('/') + 1); }
		}

		public string SchemaClassName
		{
			get { return (string)Properties["SchemaClassName"].Value; }
		}

		public PropertyCollection Properties
		{
			get
			{
				if (_properties == null)
				{
					_properties = new PropertyCollection();
					foreach (string line in File.ReadAllLines(System.IO.Path.Combine(Folder(true), _entryFileName)))
					{
						int equals = line.IndexOf('=');
						if (equals > 0)
							_properties[line.Substring(0, equals)].Add(line.Substring(equals + 1));
					}
				}
				return _properties;
			}
		}

		public DirectoryEntries Children
		{
			get { return new DirectoryEntries(this); }
		}

		public void CommitChanges()
		{
			if (SchemaClassName == "FileShare" && _isNew)
			{
				string target = (string)Properties["Path"].Value;
				if (target == null || Directory.Exists(target) == false)
					throw new COMException("The device or directory does not exist: " + target);
				Directory.CreateSymbolicLink(ShareLink(), System.IO.Path.GetFullPath(target));
			}
			string folder = Folder(false);
			Directory.CreateDirectory(folder);
			using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(folder, _entryFileName)))
			{
				foreach (string name in Properties.Names)
					foreach (object value in Properties[name])
						writer.WriteLine(name + "=" + value);
			}
			_isNew = false;
		}

		// ADSI runs the method on the server; the stand-in only records that it was called.
		public object Invoke(string methodName, params object[] args)
		{
			Properties[methodName].Value = String.Join(",", args);
			CommitChanges();
			return null;
		}

		/// <summary>
		/// Close and Dispose do nothing here, unlike the real class, where they release the
		/// underlying ADSI object.
		/// </summary>
		public void Close()
		{
		}

		public void Dispose()
		{
		}

		internal string Folder(bool mustExist)
		{
			string store = Environment.GetEnvironmentVariable("ADSI_STORE");
			int schemeEnd = _path.IndexOf("://");
			if (store == null || schemeEnd < 0)
				throw new COMException("Unknown server: " + _path);
			string folder = System.IO.Path.Combine(store, _path.Substring(0, schemeEnd), _path.Substring(schemeEnd + 3));
			if (mustExist && _isNew == false && Directory.Exists(folder) == false)
				throw new COMException("The entry does not exist: " + _path);
			return folder;
		}

		internal string ShareLink()
		{
			string server = _path.Substring(_path.IndexOf("://") + 3);
			return @"\\" + server.Substring(0, server.IndexOf('/')) + @"\" + Name;
		}
	}

	public class DirectoryEntries : IEnumerable
	{
		private DirectoryEntry _parent;

		internal DirectoryEntries(DirectoryEntry parent)
		{
			_parent = parent;
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList children = new ArrayList();
			foreach (string folder in Directory.GetDirectories(_parent.Folder(true)))
				children.Add(new DirectoryEntry(_parent.Path + "/" + System.IO.Path.GetFileName(folder)));
			return children.GetEnumerator();
		}

		public DirectoryEntry Add(string name, string schemaClassName)
		{
			_parent.Folder(true);
			return new DirectoryEntry(_parent.Path + "/" + name, schemaClassName);
		}

		public DirectoryEntry Find(string name, string schemaClassName)
		{
			DirectoryEntry child = new DirectoryEntry(_parent.Path + "/" + name);
			if (child.SchemaClassName != schemaClassName)
				throw new COMException("No " + schemaClassName + " named " + name + " in " + _parent.Path);
			return child;
		}

		public void Remove(DirectoryEntry entry)
		{
			if (entry.SchemaClassName == "FileShare")
				File.Delete(entry.ShareLink());
			Directory.Delete(entry.Folder(true), true);
		}
	}

	public class PropertyCollection
	{
		private Hashtable _values = new Hashtable(StringComparer.OrdinalIgnoreCase);
		private ArrayList _names = new ArrayList();

		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				if (_values[propertyName] == null)
				{
					_values[propertyName] = new PropertyValueCollection();
					_names.Add(propertyName);
				}
				return (PropertyValueCollection)_values[propertyName];
			}
		}

		internal ICollection Names
		{
			get { return _names; }
		}
	}

	public class PropertyValueCollection : ArrayList
	{
		public object Value
		{
			get { return Count == 0 ? null : (Count == 1 ? this[0] : ToArray()); }
			set
			{
				Clear();
				if (value != null)
					Add(value);
			}
		}
	}
}

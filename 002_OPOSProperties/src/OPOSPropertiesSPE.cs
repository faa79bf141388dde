using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace OPOSProperties
{
	/// <summary>
	/// Pairs a property value with the editor object used to change it.
	/// </summary>
	public class MyEditorProperty
	{
		protected object _value = null;
		protected object _editor = null;

		public MyEditorProperty(object value, object editor)
		{
			_value = value;
			_editor = editor;
		}

		public object Value
		{
			set	{ _value = value; }
			get	{ return (object) _value; }
		}

		public object Editor
		{
			set { _editor = value;}
			get { return (object)_editor;}
		}

		/// <summary>
		/// Stores the text itself as the value, so a value of another type becomes a string after a
		/// round trip.
		/// </summary>
		public virtual void fromString(string value)
		{
			_value = (object)value;
		}

		public virtual string toString()
		{
			// Throws NullReferenceException when the stored value is null, unlike fromString,
			// which accepts null.
			return _value.ToString();
		}
	}

	public class MyFolderSelectorProperty
	{
		protected object _value = null;
		protected object _editor = null;

		public MyFolderSelectorProperty(object value, object editor)
		{
			_value = value;
			_editor = editor;
		}

		public object Value{
			set	{ _value = value; }
			get	{ return (object) _value; }
		}

		public object Editor{
			set { _editor = value;}
			get { return (object)_editor;}
		}

		public virtual void fromString ( string value)
		{
			_value = (object)value;
		}

		public virtual string toString()
		{
			return _value.ToString();
		}
	}

	public class LocalProperties : System.Collections.Generic.Dictionary<string, LocalProperty>
	{
		/// <summary>
		/// True on the first property whose IsDirty() reports changes and stops there; an empty
		/// collection yields false.
		/// </summary>
		public bool ArePropertiesDirty()
		{
			LocalProperty property;
			bool result = false;

			foreach (KeyValuePair<string, LocalProperty> pair in this)
			{
				property = pair.Value;
				if (property.IsDirty())
				{
					result = true;
					break;
				}
			}

			return result;
		}
	}

	class MyObject
	{
		private LocalProperties m_properties;

		public MyObject()
		{
			m_properties = new LocalProperties();
		}

        /// <summary>
        /// Keeps the caller's collection rather than a copy, so later changes on either side are
        /// shared.
        /// </summary>
        public MyObject(LocalProperties properties)
		{
			m_properties = properties;
		}

		public LocalProperties GetProperties()
		{
			return m_properties;
		}
	}
}

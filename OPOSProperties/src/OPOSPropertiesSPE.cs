/*
 * Backs a Windows Forms PropertyGrid with a dictionary of string-valued settings. LocalProperties
 * holds LocalProperty entries keyed by a unique name. LocalPropertyGridObject is set as the grid's
 * selected object and reports one LocalPropertyDescriptor per entry, so the grid reads and writes
 * each LocalProperty.Value through its descriptor. A row with options gets a drop-down
 * OptionsConverter, and a row whose editor is a MyFolderSelectorProperty gets that wrapper's
 * editor. Each property remembers its starting value, so ArePropertiesDirty can tell whether any
 * grid edit changed something.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace OPOSProperties
{
	/// <summary>
	/// Pairs a value with an editor object; fromString stores the given string as the value, and
	/// toString returns the value's ToString, so a string value round-trips unchanged.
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
			get	{ return _value; }
		}

		public object Editor
		{
			set { _editor = value;}
			get { return _editor;}
		}

		public virtual void fromString(string value)
		{
			_value = value;
		}

		public virtual string toString()
		{
			return _value.ToString();
		}
	}

	/// <summary>
	/// Same shape as MyEditorProperty, but LocalPropertyDescriptor.GetEditor recognises only this
	/// type and hands its Editor to the grid as the row's UITypeEditor.
	/// </summary>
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
			get	{ return _value; }
		}

		public object Editor{
			set { _editor = value;}
			get { return _editor;}
		}

		public virtual void fromString ( string value)
		{
			_value = value;
		}

		public virtual string toString()
		{
			return _value.ToString();
		}
	}

	/// <summary>
	/// The key becomes each row's descriptor name; Dictionary.Add throws on a duplicate key, so
	/// each key yields one row.
	/// </summary>
	public class LocalProperties : System.Collections.Generic.Dictionary<string, LocalProperty>
	{
		/// <summary>
		/// Stops at the first dirty entry; an empty dictionary yields false.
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

	/// <summary>
	/// One registry setting shown in the grid: the registry path it came from, its group, name,
	/// value and description, with the "stored|shown" options of a combo and the editor of a folder.
	/// </summary>
	public class LocalProperty
	{
		private string _key;
		private string _group;
		private string _name;
		private string _value;
		/// <summary>
		/// Set only in the constructor, so IsDirty always compares against the value the property
		/// was built with.
		/// </summary>
		private string _originalValue;
		private string _desc;
		/// <summary>
		/// Each entry has the form "stored|shown"; Converter offers only the part after the first
		/// '|'.
		/// </summary>
		private List<string> _options;
		private object _editor;

		public LocalProperty(string key, string group, string name, string value, string desc)
			: this(key, group, name, value, desc, null, null)
		{
		}

		public LocalProperty(string key, string group, string name, string value, string desc, List<string> options)
			: this(key, group, name, value, desc, options, null)
		{
		}

		public LocalProperty(string key, string group, string name, string value, string desc, List<string> options, object editor)
		{
			_key = key;
			_group = group;
			_name = name;
			_value = value;
			_originalValue = value;
			_desc = desc;
			_options = options;
			_editor = editor;
		}

		public string Key
		{
			get { return _key; }
		}

		public string Group
		{
			get { return _group; }
		}

		public string Name
		{
			get { return _name; }
		}

		public string Desc
		{
			get { return _desc; }
		}

		public string Value
		{
			set { _value = value; }
			get { return _value; }
		}

		public List<string> Options
		{
			get { return _options; }
		}

		public object Editor
		{
			get { return _editor; }
		}

		public bool IsInstalled
		{ get; set; }

		/// <summary>
		/// True once the value differs from the one the property was made with.
		/// </summary>
		public bool IsDirty()
		{
			// String != compares contents, so an edit back to the original clears the flag:
			// original "COM1", set to "COM2" is dirty, set back to "COM1" is clean.
			return _value != _originalValue;
		}
	}

	/// <summary>
	/// The PropertyGrid's SelectedObject: each LocalProperty is one row, in the category of its group.
	/// </summary>
	public class LocalPropertyGridObject : ICustomTypeDescriptor
	{
		private LocalProperties m_properties;

		public LocalPropertyGridObject(LocalProperties properties)
		{
			m_properties = properties;
		}

		public LocalProperties LocalPropertiesGet()
		{
			return m_properties;
		}

		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			// Builds a new collection on each call, in dictionary enumeration order; the
			// attributes filter is ignored, so every entry appears.
			PropertyDescriptorCollection descriptors = new PropertyDescriptorCollection(null);

			foreach (KeyValuePair<string, LocalProperty> pair in m_properties)
			{
				// The dictionary key, not the display name, becomes the descriptor name, so two
				// properties with the same name in different groups stay distinct rows.
				descriptors.Add(new LocalPropertyDescriptor(pair.Key, pair.Value));
			}

			return descriptors;
		}

		public PropertyDescriptorCollection GetProperties()
		{
			return GetProperties(null);
		}

		public object GetPropertyOwner(PropertyDescriptor pd)
		{
			// Every descriptor's component is this object; GetValue and SetValue ignore the
			// component anyway.
			return this;
		}

		public AttributeCollection GetAttributes()
		{
			return TypeDescriptor.GetAttributes(this, true);
		}

		public string GetClassName()
		{
			return TypeDescriptor.GetClassName(this, true);
		}

		public string GetComponentName()
		{
			return TypeDescriptor.GetComponentName(this, true);
		}

		public TypeConverter GetConverter()
		{
			return TypeDescriptor.GetConverter(this, true);
		}

		public EventDescriptor GetDefaultEvent()
		{
			return TypeDescriptor.GetDefaultEvent(this, true);
		}

		public PropertyDescriptor GetDefaultProperty()
		{
			// Returning null means no row is marked as the default property.
			return null;
		}

		public object GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor(this, editorBaseType, true);
		}

		public EventDescriptorCollection GetEvents(Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents(this, attributes, true);
		}

		public EventDescriptorCollection GetEvents()
		{
			return TypeDescriptor.GetEvents(this, true);
		}
	}

	/// <summary>
	/// One grid row. Its name is the unique "group.name" key; the grid shows the property's own name.
	/// </summary>
	public class LocalPropertyDescriptor : PropertyDescriptor
	{
		private LocalProperty m_property;

		/// <summary>
		/// Group becomes the CategoryAttribute the grid groups rows under, and Desc fills the
		/// grid's description pane; both are fixed when the descriptor is made.
		/// </summary>
		public LocalPropertyDescriptor(string uniqueName, LocalProperty property)
			: base(uniqueName, new Attribute[] { new CategoryAttribute(property.Group), new DescriptionAttribute(property.Desc) })
		{
			m_property = property;
		}

		public override string DisplayName
		{
			get { return m_property.Name; }
		}

		public override Type ComponentType
		{
			get { return typeof(LocalPropertyGridObject); }
		}

		public override bool IsReadOnly
		{
			get { return false; }
		}

		public override Type PropertyType
		{
			get { return typeof(string); }
		}

		/// <summary>
		/// A combo or comport row offers the shown parts of its "stored|shown" options.
		/// </summary>
		public override TypeConverter Converter
		{
			get
			{
				if (m_property.Options == null)
				{
					return base.Converter;
				}

				List<string> shown = new List<string>();
				foreach (string entry in m_property.Options)
				{
					// "1|COM1" has '|' at index 1, so the substring starts at 2 and gives "COM1".
					// An entry without '|' gives IndexOf -1, plus 1 is 0, so the whole entry is
					// shown. SetValue later stores whichever shown text the user picked.
					shown.Add(entry.Substring(entry.IndexOf('|') + 1));
				}
				// A new converter is built on each access from the current options.
				return new OptionsConverter(shown);
			}
		}

		public override object GetEditor(Type editorBaseType)
		{
			// Answers only UITypeEditor requests, and only for a MyFolderSelectorProperty wrapper.
			// Any other editor object, or any other base type, falls through to the base lookup
			// for a string property.
			MyFolderSelectorProperty folder = m_property.Editor as MyFolderSelectorProperty;
			if (folder != null && editorBaseType == typeof(UITypeEditor))
			{
				return folder.Editor;
			}
			return base.GetEditor(editorBaseType);
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override void ResetValue(object component)
		{
		}

		public override object GetValue(object component)
		{
			return m_property.Value;
		}

		public override void SetValue(object component, object value)
		{
			// A non-string value makes the cast throw InvalidCastException. OnValueChanged then
			// notifies handlers registered through AddValueChanged.
			m_property.Value = (string)value;
			OnValueChanged(component, EventArgs.Empty);
		}

		public override bool ShouldSerializeValue(object component)
		{
			// The PropertyGrid shows a value in bold when this returns true, so edited rows stand
			// out until they match their original value again.
			return m_property.IsDirty();
		}
	}

	/// <summary>
	/// A drop-down list of fixed choices.
	/// </summary>
	public class OptionsConverter : StringConverter
	{
		private List<string> m_choices;

		public OptionsConverter(List<string> choices)
		{
			m_choices = choices;
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			// With exclusive choices the drop-down is not editable, so the user can only pick a
			// listed entry.
			return true;
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(m_choices);
		}
	}

	/// <summary>
	/// The editor of an introduction row: it only displays the value.
	/// </summary>
	public class MyPropertyEditor : UITypeEditor
	{
	}

	/// <summary>
	/// The folder picker of a folder row.
	/// </summary>
	public class MyFolderSelector : FolderNameEditor
	{
	}

	/// <summary>
	/// The parameterless constructor starts with an empty LocalProperties; the other constructor
	/// keeps the caller's instance, so changes made through either holder are visible to both.
	/// </summary>
	class MyObject
	{
		private LocalProperties m_properties;

		public MyObject()
		{
			m_properties = new LocalProperties();
		}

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

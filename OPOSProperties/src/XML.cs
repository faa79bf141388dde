using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.IO.Ports;
using System.Drawing.Design;
using System.Text.RegularExpressions;
using DordeDor;




namespace OPOSProperties
   {
   //
   // This is the private wrapper class for the PropertyGrid display.
   //
   internal class BookIntroduction : MyEditorProperty // Wrapper just to display the introduction.
       {
       public BookIntroduction(string value, object editor)
           :base( value, editor )
           {
           // Nothing else to do.
           }
       public BookIntroduction()
           :base( "", new MyPropertyEditor() )
           {
           // Nothing else to do.
           }
       }


   internal class FolderSelector : MyFolderSelectorProperty
       {
       public FolderSelector(string value, object editor)
           : base(value, editor)
           {
           // Nothing else to do.
           }
       public FolderSelector(string defval)
           : base(defval, new MyFolderSelector())
           {
           // Nothing else to do.
           }
       public FolderSelector()
           : base("", new MyFolderSelector())
           {
           // Nothing else to do.
           }
       }

   public class NVPair
       {
       string _name = string.Empty;
       string _value = string.Empty;

       public NVPair(string name, string value)
           {
           _name = name;
           _value = value;
           }

       public string Name
           {
           set { _name = value; }
           get { return _name; }
           }

       public string Value
           {
           set { _value = value; }
           get { return _value; }
           }
       }


    public class OPEXML
        {
        static string m_includeFolder = null;
        static string m_debugXmlFolder = "";
        static string m_debugXmlBuffer = "";
        string m_key;
        bool m_isSystemInstalled = true;


        public OPEXML()
            {
            }

        /// <summary>
        /// Stores the folder that "#include" file names are appended to. The path is joined by
        /// plain concatenation, so it must end in a backslash: "C:\Inc" becomes "C:\Inc\", and
        /// "#include common.inc" then reads "C:\Inc\common.inc".
        /// </summary>
        public static void IncludeFolderSet( string includeFolder )
            {
            m_includeFolder = includeFolder;

            // Make sure the path has a trailing backslash.
            if (!m_includeFolder.EndsWith("\\"))
                m_includeFolder += @"\";
            }

        /// <summary>
        /// A non-empty folder turns on debug buffering. PropertyGridPopulate then appends each
        /// file's expanded XML to the shared buffer, and IsRejectedXmlVersionStatement starts
        /// removing "&lt;?xml" lines.
        /// </summary>
        public static void DebugXmlFolderSet(string debugXmlFolder)
            {
            m_debugXmlFolder = debugXmlFolder;
            }

        /// <summary>
        /// Hands back everything buffered since the last call and then empties the buffer. The next
        /// file read therefore counts as the first one again and keeps its "&lt;?xml" line.
        /// </summary>
        public static void DebugXmlBufferGet(ref string debugXmlBuffer)
            {
            debugXmlBuffer = m_debugXmlBuffer;

            // Clear to add to it next time.
            m_debugXmlBuffer = "";
            }

        /// <summary>
        /// The flag is copied onto every property created after this call as IsInstalled. It has no
        /// effect on properties that already exist in the grid.
        /// </summary>
        public void SystemAdditionsEnable( bool enable )
            {
            m_isSystemInstalled = enable;
            }

        /// <summary>
        /// Adds the settings described by one XML file to the grid. If the grid already shows an
        /// object, its properties are carried over, so calling this for several files builds up one
        /// combined list and keeps any values the user has typed. A missing file leaves the grid
        /// unchanged.
        /// </summary>
        public void PropertyGridPopulate( string xmlPath, ref PropertyGrid propertyGrid )
            {
            // Check for the file to exist.
            if( !File.Exists( xmlPath ) )
                return;

            // Let another subroutine read the file.
            string xmlContents = XmlFileRead(xmlPath);

            // Append the XML contents to the debug XML buffer.
            if (m_debugXmlFolder != string.Empty)
                m_debugXmlBuffer += xmlContents;

            // Create a container for properties.
            MyObject objProperties = null;

            // Create a new container or scavenge the properties from
            // the property grid's selected object.
            if (propertyGrid.SelectedObject == null)
                {
                // Create a new container to store the properties for
                // the property grid control.
                objProperties = new MyObject();
                }
            else
                {
                // Get the container
                var poSelected = (LocalPropertyGridObject)propertyGrid.SelectedObject;

                // Get the properties in selected object.
                LocalProperties agrProperties = poSelected.LocalPropertiesGet();

                // Update on-the-fly a properties container with
                // properties from the selected object.  This will persist
                // any of the user values they may have already entered!
                objProperties = new MyObject( agrProperties );
                }

            // Holds the name of the group while
            // processing the <key>elements.
            string group = null;

            // Holds the OS/2 Registry subkey string.
            m_key = null;

            // Holds our error messages.
            string errorMessage = null;

            // Use the contents of the file for an XmlReader stream.
            using( XmlReader reader = XmlReader.Create( new StringReader( xmlContents ) ) )
                {
                // Every exception from parsing or from the registry calls is swallowed here. The
                // grid is still set below with whatever properties were added before the failure.
                try
                   {
                   // As long as we can read...
                   while ( reader.Read() )
                       {
                       // Look for...
                       switch ( reader.NodeType )
                           {
                           // Only <group>, <text>, <combo>, <comport> and <folder> are acted on.
                           // Other element names are passed over, and their text is skipped as
                           // Text nodes of the outer loop.
                           case XmlNodeType.Element:
                               {
                               // This is an element inside the XML.

                               // Is this <group>?
                               if (reader.Name == "group")
                                   {
                                   // Does this element have any attributes?
                                   if (reader.HasAttributes)
                                       {
                                       // While there's another attribute,
                                       // get the next attribute.
                                       while (reader.MoveToNextAttribute())
                                           {
                                           // Is this attribute named <group> ?
                                           if (reader.Name == "group")
                                               {
                                               // Get and remember the <group> value.
                                               group = reader.Value;
                                               }
                                           else if (reader.Name == "key")
                                               {
                                               // Get and remember the <key> value.
                                               m_key = reader.Value;

                                               // If we couldn't get a group name from the <group>
                                               // element, then get it from the OS/2 System Ini File.
                                               if( group == null )
                                                   group = IHRegistry.RegSubKeyGet( m_key );
                                               }

                                           }
                                       // No more attributes found so restore the reader to
                                       // the element which contained attributes (StackMachine.)
                                       reader.MoveToElement();
                                       }

                                   // If for some reason we didn't get the OS/2 Registry Subkey...
                                   // Something's wrong, but consider it a mild annoyance...
                                   if( m_key == null )
                                       {
                                       // We didn't successfully parse the
                                       // <group> element that we need so this
                                       // is pretty much horrible and unacceptable.
                                       errorMessage = "Encountered a malformed <group> element. No \"key\" specified.";

                                       // Show the message before we bounce out of the loop.
                                       MessageBox.Show(errorMessage);
                                       }
                                   }

                               else if (reader.Name == "text")
                                   {
                                   // Each Add method reads forward on the same reader past its own
                                   // end element. When it returns, this loop continues after that
                                   // element, so the child elements are never seen by this switch.
                                   TextPropertyAdd(reader, group, ref objProperties);
                                   }

                               else if (reader.Name == "combo")
                                   {
                                   ComboPropertyAdd(reader, group, ref objProperties);
                                   }

                                else if (reader.Name == "comport")
                                   {
                                   COMPortPropertyAdd(reader, group, ref objProperties);
                                   }

                                else if (reader.Name == "folder")
                                   {
                                   FolderPropertyAdd(reader, group, ref objProperties);
                                   }

                               // Setting errorMessage here ends the whole read loop after this
                               // node. A <group> without a key stops the parsing of the rest of
                               // the file.
                               break;
                               } // End Case Element

                           // Group and key are cleared on </group>, so an element after the group
                           // gets an empty group name and a key path that begins with a backslash.
                           case XmlNodeType.EndElement:
                               {
                               // Did we just leave the <group> element?
                               if (reader.Name == "group")
                                   {
                                   // We should have found it by now...
                                   // because we need it to fulfill our requirements.
                                   if (m_key == null)
                                       {
                                       // Setting this message also stops the read loop after the
                                       // current node.
                                       errorMessage = "A <group> element is malformed at XmlNodeType.EndElement";

                                       MessageBox.Show(errorMessage);
                                       }

                                   // Clear the the group name.
                                   group = null;

                                   // Clear the key name.
                                   m_key = null;
                                   }

                               // Leaving the group resets both values, so the next <group> must
                               // supply its own key.
                               break;
                               }

                           case XmlNodeType.Attribute:
                               {
                               break;
                               } // End Case Attribute

                           /* Could be used while debugging */

                           case XmlNodeType.Text:
                               break; // End Case Text

                           case XmlNodeType.ProcessingInstruction:
                               break; // End Case Processing instruction

                           case XmlNodeType.Comment:
                               break; // End Case Comment

                           case XmlNodeType.EndEntity:
                               break; // End Case EndEntity

                           case XmlNodeType.XmlDeclaration:
                               break; // End Case Declaration

                           default:
                               // Unexpected XML element or attribute... ignored.
                               break;

                           } // End Switch XmlNodeType

                       // if there we are had a fatal error...
                       // perhaps during processing, abort the read loop.
                       if (errorMessage != null)
                           break;

                       } // End While loop.

                   } // End Try

               catch (Exception)
                   {
                   }

               } // End Using Xml.Reader


            // Instantiate the wrapped object as the SelectedObject for
            // the propertyGrid control.
            propertyGrid.SelectedObject = new LocalPropertyGridObject( objProperties.GetProperties() );
            } // PropertyGridPopulate



        /// <summary>
        /// Parses one &lt;text&gt; element. It collects the text of the child elements named name,
        /// value, desc and field, then adds a plain string property. The "value" from the XML is
        /// always replaced by the current registry value, so it never reaches the grid.
        /// </summary>
        private void TextPropertyAdd(XmlReader reader, string groupName, ref MyObject properties)
            {
            LocalProperty newProperty = null;

            // Default values for attributes.
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            // Defaults are empty strings, so a missing child element reads as "" and never as a
            // missing dictionary key.
            attributes["name"] = String.Empty;
            attributes["value"] = String.Empty;
            attributes["desc"] = String.Empty;
            attributes["field"] = String.Empty;

            // Local scratch.
            string elementName = String.Empty;

            // While there's an XML Element or child.
            while (reader.Read())
                {
                // elementName keeps the most recent start tag, so text found after a closing tag
                // is still credited to that child.
                switch (reader.NodeType)
                    {
                    case XmlNodeType.Element:
                        {
                        // Remeber this element's name until it's contents is enountered.
                        elementName = reader.Name;
                        break;
                        }

                    // Element contents.
                    case XmlNodeType.Text:
                        {
                        // Make sure it's OK to overwrite...
                        if (IsValidTextPropertyName(elementName))
                            {
                            // Store either an XML attribute or sub element name!
                            // Hash the attribute's name.
                            attributes[elementName] = reader.Value;
                            }
                        else
                            {
                            // Encountered a bogus element inside the <text>
                            // element named by the XML... Ignored!
                            MessageBox.Show( "Encountered invalid <text> element name ===> <" + elementName + ">" );
                            }
                        break;
                        }

                    // Only the closing </text> finishes the element. Closing tags of the children
                    // just pass through this case.
                    case XmlNodeType.EndElement:
                        {
                        // When we're finished with the <text> element...
                        if (reader.Name == "text")
                            {
                            // Grab the default value to pass into the new LocalProperty or empty string.
                            string name = attributes["name"];
                            // A property is created only when both name and field are non-empty.
                            // Otherwise nothing is added and no message is shown.
                            string value = attributes["value"];
                            string desc = attributes["desc"];
                            string field = attributes["field"];

                            // The most vital part of the <text> element...
                            if (name.Length > 0 & field.Length > 0)
                                {
                                // The field is the sub-key of the group (key) where we
                                // can read or write a value in OS/2 Registry.
                                string key = m_key + @"\" + field;

                                // Get the current value from the OS/2 Registry.
                                value = IHRegistry.RegStringGet(key, "");

                                // Take each <group> element's <key>
                                // and combine with the <group> element's
                                // "group" text to create a unique name
                                // for the property.
                                string goodname = groupName + "." + name;

                                // Is there already a property by this group name
                                // and property name combination?
                                LocalProperties internalProperties = properties.GetProperties();
                                // Property names are "group.name". With group "Printer" and name
                                // "Port", the key is "Printer.Port". The same name in two groups
                                // is allowed, but a repeat within one group, or across files that
                                // use the same group, is reported and skipped.
                                if (internalProperties.ContainsKey(goodname))
                                    {
                                    // We created a property with the same name
                                    // as another property in this <group> element.
                                    string message = "While processing a <text> element, the group <" + groupName + "> already has a member named <" + name + ">.";
                                    MessageBox.Show(message, "Error");
                                    }
                                else
                                    {
                                    // Instantiate the typed property.
                                    // See overloads, etc., within LocalProperties.
                                    newProperty = new LocalProperty( key
                                                                   , groupName
                                                                   , name
                                                                   , value
                                                                   , desc );

                                    // This is copied from the flag set by SystemAdditionsEnable at
                                    // the moment of parsing.
                                    newProperty.IsInstalled = m_isSystemInstalled;

                                    // Finally add the constructed LocalProperty
                                    // into the container.
                                    internalProperties.Add( goodname
                                                          , newProperty );
                                    } // End else not duplicate
                                } // End If name and field valid length
                            } // End If <text>
                        break;
                        } // End Case XmlNodeType.EndElement

                    // We don't care about these cases though enumerated.
                    case XmlNodeType.Attribute:
                        {
                        break;
                        }

                    default:
                        // Some unexpected element... ignored.
                        break;

                    } // End Switch

                // In case we're finished our XML.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "text")
                    break;

                } // End while

            } // End ParseText

        /// <summary>
        /// These are the child element names accepted inside &lt;text&gt; and &lt;folder&gt;. Any
        /// other name produces a message box, and its text is ignored.
        /// </summary>
        static bool IsValidTextPropertyName(string name)
            {
            return name == "name" || name == "value" || name == "desc" || name == "field";
            }


        /// <summary>
        /// Parses one &lt;combo&gt; element. The &lt;options&gt; entries have the form
        /// "stored|shown". The registry value is matched against the stored part, and the shown
        /// part becomes the property's value.
        /// </summary>
        private void ComboPropertyAdd(XmlReader reader, string groupName, ref MyObject properties)
            {
            LocalProperty newProperty = null;

            // Default values for attributes.
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            attributes["name"] = String.Empty;
            attributes["default"] = String.Empty;
            attributes["desc"] = String.Empty;
            attributes["field"] = String.Empty;
            string elementName = String.Empty;
            // The list is filled by OptionsParse when <options> appears. If there is no <options>
            // element, the combo gets an empty list.
            List<string> options = new List<string>();

            // While there's an XML Element or child.
            while (reader.Read())
                {
                switch (reader.NodeType)
                    {
                    case XmlNodeType.Element:
                        {
                        elementName = reader.Name;
                        // The child reader consumes everything up to </options>. Each new
                        // <options> element starts a fresh list, so the last block wins.
                        if( elementName == "options" )
                            {
                            // Reset the options container to collect more elements.
                            options = new List<string>();

                            // Parse these separately.
                            OptionsParse( reader, ref options );
                            }

                        break;
                        }

                    case XmlNodeType.Text:
                        {
                        // Combo children use "default" where text uses "value". A "value" child
                        // here produces a message box.
                        if (IsValidComboPropertyName(elementName))
                            {
                            attributes[elementName] = reader.Value;
                            }
                        else
                            {
                            MessageBox.Show("Encountered invalid <combo> element name ===> <" + elementName + ">");
                            }
                        break;
                        }

                    case XmlNodeType.EndElement:
                        {
                        // When we're finished with the <combo> element...
                        if (reader.Name == "combo")
                            {
                            // Grab the default value to pass into the new LocalProperty or empty string.
                            string name = attributes["name"];
                            // The XML "default" is read but then replaced by the option that
                            // matches the registry.
                            string defaultvalue = attributes["default"];
                            string desc = attributes["desc"];
                            string field = attributes["field"];

                            if (name.Length > 0 & field.Length > 0)
                                {
                                string key = m_key + @"\" + field;

                                // This is the stored value. It is compared with the text before
                                // the '|' of each option.
                                string value = IHRegistry.RegStringGet(key, "");

                                // Needs to initialize here in order to grab a default value
                                // before we actually have a value.
                                defaultvalue = "";
                                // Example: options "0|Disabled" and "1|Enabled" with a registry
                                // value of "1" give "Enabled". When nothing matches, the value
                                // stays "". An entry with no '|', or one that starts with '|', is
                                // never matched because nMark must be greater than 0.
                                foreach (string entry in options)
                                    {
                                    int nMark = entry.IndexOf('|');
                                    if (nMark > 0)
                                        {
                                        string sEntry = entry.Substring(0, nMark);
                                        if (sEntry == value)
                                            {
                                            defaultvalue = entry.Substring(nMark + 1);
                                            break;
                                            }
                                        }
                                    }

                                string goodname = groupName + "." + name;

                                // Is there already a property with this name?
                                LocalProperties internalProperties = properties.GetProperties();
                                if (internalProperties.ContainsKey(goodname))
                                    {
                                    // We created a property with the same name
                                    // as another property in this <group> element.
                                    string message = "While processing a <combo> element, the group <" + groupName + "> already has a member named <" + name + ">.";
                                    MessageBox.Show(message , "Error");
                                    }
                                else
                                    {
                                    // This is one item in our object's Dictionary.
                                    newProperty = new LocalProperty(key, groupName, name, defaultvalue, desc, options);
                                    newProperty.IsInstalled = m_isSystemInstalled;
                                    internalProperties.Add(goodname, newProperty);
                                    }
                                }

                            // We're done parsing the options.
                            options = null;
                            }

                        break;
                        } // End Case XmlNodeType.EndElement

                    case XmlNodeType.Attribute:
                        {
                        break;
                        }

                    default:
                        // Some unexpected element... ignored.
                        break;

                    } // End Switch

                // In case we're finished our XML.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "combo")
                    break;

                } // End while

            } // End ParseCombo

        /// <summary>
        /// These are the child element names accepted inside &lt;combo&gt; and &lt;comport&gt;.
        /// </summary>
        static bool IsValidComboPropertyName(string name)
            {
            return name == "name" || name == "default" || name == "desc" || name == "field";
            }

        /// <summary>
        /// This method collects the property grid's combobox entries as a string list
        /// for ComboPropertyAdd.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="options"></param>
        private void OptionsParse(XmlReader reader, ref List<string> options)
            {
            // Local scratch variables.
            string value = "";
            bool done = false;

            while (reader.Read())
                {
                switch (reader.NodeType)
                    {
                    case XmlNodeType.Element:
                        {
                        /* Element names aren't of concern here. */

                        break;
                        }

                    case XmlNodeType.Text:
                        {
                        // Store element contents!
                        value = reader.Value;

                        break;
                        }

                    case XmlNodeType.EndElement:
                        {
                        // When we're finished with the <option> element...
                        if (reader.Name == "option")
                            {
                            // Start we've completed all the options
                            // for this combobox/offset widget.
                            options.Add( value );
                            }

                        // When we're finished with the <options> element...
                        if (reader.Name == "options")
                            {
                            // We want to kick out of the while
                            // on the way out.
                            done = true;
                            }

                        break;
                        } // End Case XmlNodeType.EndElement

                    case XmlNodeType.Attribute:
                        {
                        /* None for option elements (yet.) */

                        break;
                        }

                    default:
                        // Some unexpected element... ignored.
                        break;

                    } // End Switch

                // Our method is done.
                if (done)
                    break;

                } // End while


            } // End OptionsParse



        /// <summary>
        /// Builds a combo from the serial ports present on this machine, not from the XML. Each
        /// entry is "COM3|COM3", so the stored text and the shown text are the same.
        /// </summary>
        private void COMPortPropertyAdd(XmlReader reader, string groupName, ref MyObject properties)
            {
            LocalProperty newProperty = null;

            // Default values for attributes.
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            attributes["name"] = String.Empty;
            attributes["default"] = String.Empty;
            attributes["desc"] = String.Empty;
            attributes["field"] = String.Empty;

            // Local scratch.
            string elementName = String.Empty;

            List<string> options = new List<string>();

            // While there's an XML Element or child.
            while (reader.Read())
                {
                switch (reader.NodeType)
                    {
                    case XmlNodeType.Element:
                        {
                        elementName = reader.Name;
                        break;
                        }

                    case XmlNodeType.Text:
                        {
                        // This uses the combo name check, so the accepted children are name,
                        // default, desc and field.
                        if (IsValidComboPropertyName(elementName))
                            {
                            attributes[elementName] = reader.Value;
                            }
                        else
                            {
                            MessageBox.Show("Encountered invalid <comport> element name ===> <" + elementName + ">");
                            }
                        break;
                        }

                    case XmlNodeType.EndElement:
                        {
                        if (reader.Name == "comport")
                            {
                            // Grab the default value to pass into the new LocalProperty or empty string.
                            string name = attributes["name"];
                            string defaultvalue = attributes["default"];
                            string desc = attributes["desc"];
                            string field = attributes["field"];

                            // Needs to initialize here in order to grab a default value
                            // before we actually have a value.  An empty string is
                            // preferred over the obsolete "Auto-Select" COM%d:.
                            defaultvalue = "";


                            if (name.Length > 0 & field.Length > 0)
                                {
                                string key = m_key + @"\" + field;

                                string value = IHRegistry.RegStringGet(key, "");

                                // Processing done within this method, but placed after the
                                // reader encounters this element.
                                options = new List<string>();
                                // The port list comes from the local machine each time the file is
                                // parsed, so the choices change with the hardware.
                                String[] portnames = SerialPort.GetPortNames();
                                if (portnames.Length > 0)
                                    {
                                    // Sort the port names.
                                    Array.Sort<String>(portnames);

                                    // Create the display string and value for later.
                                    // Do not persist "Auto-Select" or "COM%d:".
                                    for (int index = 0; index < portnames.Length; index++)
                                        {
                                        string portname = portnames[index] + "|" + portnames[index];
                                        options.Add( portname );
                                        }

                                    // Set the default value.
                                    defaultvalue = "";

                                    // Line up the first value in the combobox.
                                    foreach (string entry in options)
                                        {
                                        int nMark = entry.IndexOf('|');
                                        if (nMark > 0)
                                            {
                                            string sEntry = entry.Substring(0, nMark);
                                            if (sEntry == value)
                                                {
                                                defaultvalue = entry.Substring(nMark + 1);
                                                break;
                                                }
                                            }
                                        }

                                    // Write the default into the OS/2 Registry.
                                    if (defaultvalue == string.Empty)
                                        {
                                        // Side effect: when the registry value does not match any
                                        // present port, including when it is empty, the first
                                        // sorted port is written to the registry while the file is
                                        // being loaded.
                                        defaultvalue = portnames[0];
                                        IHRegistry.RegStringSet(key, defaultvalue);
                                        } // End defaultvalue == ""

                                    } // End Portnames Length > 0

                                string goodname = groupName + "." + name;

                                // Is there already a property with this name?
                                LocalProperties internalProperties = properties.GetProperties();
                                if (internalProperties.ContainsKey(goodname))
                                    {
                                    // We created a property with the same name
                                    // as another property in this <group> element.
                                    string message = "While processing a <comport> element, the group <" + groupName + "> already has a member named <" + name + ">.";
                                    MessageBox.Show(message, "Error");
                                    }
                                else
                                    {
                                    // This is one item in our object's Dictionary.
                                    newProperty = new LocalProperty(key, groupName, name, defaultvalue, desc, options);
                                    newProperty.IsInstalled = m_isSystemInstalled;
                                    internalProperties.Add(goodname, newProperty);
                                    } // End else not duplicate
                                } // End If name and field valid length

                            // We're done processing COMPort options.
                            options = null;
                            } // End If <comport>

                        break;
                        } // End Case XmlNodeType.EndElement

                    // We don't care about these cases though enumerated.
                    case XmlNodeType.Attribute:
                        {
                        break;
                        }

                    default:
                        // Some unexpected element... ignored.
                        break;

                    } // End Switch

                // In case we're finished our XML.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "comport")
                    break;

                } // End while

            } // End ParseCOMPort

        /// <summary>
        /// Parses one &lt;folder&gt; element in the same way as &lt;text&gt;. The difference is
        /// that the property gets a FolderSelector editor that starts at the current registry
        /// value.
        /// </summary>
        private void FolderPropertyAdd(XmlReader reader, string groupName, ref MyObject properties)
            {
            LocalProperty newProperty = null;

            // Default values for attributes.
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            attributes["name"] = String.Empty;
            attributes["value"] = String.Empty;
            attributes["desc"] = String.Empty;
            attributes["field"] = String.Empty;

            // Local scratch.
            string elementName = String.Empty;

            // While there's an XML Element or child.
            while (reader.Read())
                {
                switch (reader.NodeType)
                    {
                    case XmlNodeType.Element:
                        {
                        // Remember this element's name until it's contents is enountered.
                        elementName = reader.Name;
                        break;
                        }

                    // Element contents.
                    case XmlNodeType.Text:
                        {
                        // Make sure it's OK to overwrite...
                        if (IsValidFolderPropertyName(elementName))
                            {
                            // Store either an XML attribute or sub element name!
                            // Hash the attribute's name.
                            attributes[elementName] = reader.Value;
                            }
                        else
                            {
                            // Encountered a bogus element inside the <folder>
                            // element named by the XML... Ignored!
                            MessageBox.Show("Encountered invalid <folder> element name ===> <" + elementName + ">");
                            }

                        break;
                        }

                    case XmlNodeType.EndElement:
                        {
                        // When we're finished with the <folder> element...
                        if (reader.Name == "folder")
                            {
                            // Grab the default value to pass into the new LocalProperty or empty string.
                            string name = attributes["name"];
                            // As with <text>, the XML "value" is replaced by the registry value.
                            string value = attributes["value"];
                            string desc = attributes["desc"];
                            string field = attributes["field"];

                            // The most vital part of the <folder> element...
                            if (name.Length > 0 & field.Length > 0)
                                {
                                // The field is the sub-key of the group (key) where we
                                // can read or write a value in OS/2 Registry.
                                string key = m_key + @"\" + field;

                                // Get the current value from the OS/2 Registry.
                                value = IHRegistry.RegStringGet(key, "");

                                // Take each <group> element's <key>
                                // and combine with the <group> element's
                                // "group" text to create a unique name
                                // for the property.
                                string goodname = groupName + "." + name;

                                // Is there already a property by this group name
                                // and property name combination?
                                LocalProperties internalProperties = properties.GetProperties();
                                // The same "group.name" uniqueness rule applies as for the other
                                // element types.
                                if (internalProperties.ContainsKey(goodname))
                                    {
                                    // We created a property with the same name
                                    // as another property in this <group> element.
                                    string message = "While processing a <folder> element, the group <" + groupName + "> already has a member named <" + name + ">.";
                                    MessageBox.Show(message, "Error");
                                    }
                                else
                                    {
                                    // Instantiate the typed property.
                                    // See overloads, etc., within LocalProperties.
                                    newProperty = new LocalProperty( key
                                                                   , groupName
                                                                   , name
                                                                   , value
                                                                   , desc
                                                                   , null // No list<string> options
                                                                   , new FolderSelector( value ) );

                                    newProperty.IsInstalled = m_isSystemInstalled;

                                    // Finally add the constructed LocalProperty
                                    // into the container.
                                    internalProperties.Add( goodname
                                                          , newProperty );
                                    } // End else not duplicate
                                } // End If name and field valid length
                            } // End If <folder>

                        break;
                        } // End Case XmlNodeType.EndElement

                    // We don't care about these cases though enumerated.
                    case XmlNodeType.Attribute:
                        {
                        break;
                        }

                    default:
                        // Some unexpected element... ignored.
                        break;

                    } // End Switch

                // In case we're finished our XML.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "folder")
                    break;

                } // End while

            } // End FolderPropertyAdd

        /// <summary>
        /// These are the same names as in IsValidTextPropertyName.
        /// </summary>
        static bool IsValidFolderPropertyName(string name)
            {
            return name == "name" || name == "value" || name == "desc" || name == "field";
            }

        /// <summary>
        /// Returns the file text with every "#include name.inc" line replaced by the lines of that
        /// file from the include folder. Line breaks are added back by hand because ReadAllLines
        /// removes them.
        /// </summary>
        private string XmlFileRead(string xmlPath)
            {
            // Only word characters are allowed in the captured name, so "#include my-file.inc"
            // captures just "file". A path is not allowed either.
            Regex includeStatement = new Regex(@"#include\s+(?<filename>\w+).inc");

            List<String> fileLines = File.ReadAllLines(xmlPath).ToList();

            // Go through each line looking for XML statements we can just ignore,
            // but also preprocessor statements like #include.
            for (int index = 0; index < fileLines.Count; index++)
                {
                // The XmlReader won't like any of the version information
                // embedded in these files, so we'll just weed it right out
                // here in the XML read.
                if (IsRejectedXmlVersionStatement(fileLines[index]))
                    {
                    // Get rid of the bogus statement and reset the index
                    // to handle the next line.
                    fileLines.RemoveAt(index);
                    // After RemoveAt, the next line moves into this slot. Stepping back keeps it
                    // from being skipped.
                    index--;

                    // Continue the loop to get the next statement.
                    continue;
                    }

                // Remember to cap the end of the lines with new line
                // statements again which, of course, the "ReadAllLines"
                // gleaned from each line.
                fileLines[index] += "\n";

                // If this line contains an include statement, add the contents
                // of the include file to the contents __in place__.  This
                // requires very close attention to indexing and counters!
                if (fileLines[index].Contains("#include "))
                    {
                    // Pull out the include file name specified.
                    var match = includeStatement.Match(fileLines[index]);
                    // If the regex does not match, the name is empty, and the file read becomes
                    // just "<folder>.inc".
                    string includeFileName = match.Groups["filename"].Value + ".inc";
                    // A missing include file makes ReadAllLines throw. The caller's try block
                    // swallows that, and the grid is left empty for this file.
                    string includeFilePath = m_includeFolder + includeFileName;

                    // Use another subroutine to read the include file and insert it into
                    // the main contents list.
                    IncludeStatementReplace(includeFilePath, index, ref fileLines);
                    }
                }


            // Make one big string out of that displayable XML.
            string xmlContents = String.Join(null, fileLines);

            // ... then get out of here.
            return (xmlContents);
            } // XmlFileRead

        /// <summary>
        /// Replaces the line at insertIndex with the first include line and inserts the rest after
        /// it, in order. Example: a 3-line include at index 5 puts line0 at 5, line1 at 6 and line2
        /// at 7, and the old line 6 moves to 8. The caller's loop then visits 6 and 7 itself and
        /// adds their "\n". An empty include file leaves the "#include" line in place.
        /// </summary>
        void IncludeStatementReplace(string includeFilePath, int insertIndex, ref List<string> xmlContents)
            {
            // Get the contents of the file.
            List<String> includeFileLines = File.ReadAllLines(includeFilePath).ToList();

            // Clone the file's lines _in-place_ as part of the main XML lines.
            // Special care needs to be taken with line numbering, indexing,
            // and insert versus replace methodologies.
            for (int includeIndex = 0; includeIndex < includeFileLines.Count; includeIndex++)
                {
                // Because we're supposed to be replacing the line with the
                // include statement, start at the insertIndex as given.
                if (includeIndex == 0)
                    {
                    // Main XML thinks there's a lost NewLine because it used
                    // the ReadAllLines statement.
                    xmlContents[insertIndex] = includeFileLines[includeIndex] + "\n";
                    }
                else
                    {
                    // While there are include file lines to add, insert
                    // them to the main file's lines.
                    xmlContents.Insert(insertIndex, includeFileLines[includeIndex]);
                    }

                // Increment the index.
                insertIndex++;
                } // End For includeIndex lines

            } // End IncludeStatementReplace

        /// <summary>
        /// Removes "&lt;?xml" lines only while debug buffering is on and earlier XML is already in
        /// the buffer. The combined debug buffer therefore keeps only the first file's declaration.
        /// Without debugging, nothing is removed.
        /// </summary>
        private bool IsRejectedXmlVersionStatement(string xmlStatement)
            {
            bool statementIsRejectedVersion = false;

            if( m_debugXmlFolder != string.Empty && !(m_debugXmlBuffer == string.Empty) )
                statementIsRejectedVersion = xmlStatement.Contains( "<?xml" );

            return statementIsRejectedVersion;
            }

        } // End OPEXML Class




    /// <summary>
    /// Copies and deletes XML description files named "&lt;name&gt;.xml". The directory arguments
    /// are joined by concatenation, so they need a trailing separator.
    /// </summary>
    internal class FileUtilities
        {

        /// <summary>
        /// Handles XML Mapfile cloning.  It changes the <key> element
        /// to the name of the clone and adds a comment of the 
        /// originating map file's <key> we cloned from.
        /// </summary>
        /// <param name="originalXmlDirectory"></param>
        /// <param name="originalName"></param>
        /// <param name="cloneXmlDirectory"></param>
        /// <param name="cloneName"></param>
        public static void XmlFileClone(string originalXmlDirectory, string originalName, string cloneXmlDirectory, string cloneName)
            {
            // For example, "C:\Maps\" plus "Abc" gives "C:\Maps\Abc.xml".
            string originalFile = originalXmlDirectory + originalName + ".xml";
            string cloneFile = cloneXmlDirectory + cloneName + ".xml";

            // Get the contents.
            if (File.Exists(originalFile) )
                {
                // Only the first line that contains "<group key=" is changed.
                List<string> fileContents = File.ReadAllLines(originalFile).ToList();
                int index;

                // Find the <key> line.
                for (index = 0; index < fileContents.Count; index++)
                    {
                    // Only looking for <group key=..., etc.
                    if (fileContents[index].Contains("<group key="))
                        break;
                    }

                // When no such line exists, no clone file is written.
                if (index < fileContents.Count)
                    {
                    // Load the element as a comment.
                    String comment = fileContents[index];

                    // Fix up the element as well.
                    fileContents[index] = fileContents[index].Replace(originalName, cloneName);

                    // Fix up the comment
                    comment = comment.Replace("<group key=", "<!-- cloned from ");
                    // Every '>' on the line is replaced, so '<group key="Abc" group="X">' becomes
                    // '<!-- cloned from "Abc" group="X" -->'. The comment line is placed above the
                    // changed element line.
                    comment = comment.Replace(">", " -->");
                    // The element line was already renamed above. Every occurrence of originalName
                    // on that line was replaced, not only the key value.
                    fileContents.Insert(index, comment);

                    // Verify the directory exists...
                    Directory.CreateDirectory(cloneXmlDirectory);

                    // Save the contents to the clone.
                    File.WriteAllLines(cloneFile, fileContents);
                    } // End INDEX < Fc.Count

                } // End if File Exists.
            }


        /// <summary>
        /// Deletes "&lt;name&gt;.xml" and ignores every error. A file that does not exist is not an
        /// error for File.Delete.
        /// </summary>
        public static void XmlFileDelete(string xmlDirectory, string fileName)
            {
            string fullname = xmlDirectory + fileName + ".xml";

            try
                {
                // Any exception, such as a missing directory or no access, is swallowed, so the
                // caller never learns whether the file was deleted.
                File.Delete(fullname);
                }
            catch
                {
                }

            }


        }



    }

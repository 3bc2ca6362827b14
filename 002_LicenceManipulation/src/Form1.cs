/*
 * Loads a DicomObjects assembly at startup and works with its DicomLicense type only through
 * reflection, so the tool needs no compile-time reference to the library. Form1_Load finds the
 * DLL, first in the current directory and then through a file dialog, stores the type in
 * DicomLicense and fills the list. Each button calls static members on that type, or instance
 * methods on the licence objects, through runMethod and then rebuilds the list with FillBox. While
 * DicomLicense is null, the property helper returns null, so refreshes and button actions quietly
 * do nothing.
 */
using System;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Forms.Layout;




namespace LicenceManipulation
{
    public partial class Form1 : Form
    {
        
        /// <summary>
        /// Shared by every handler; stays null until Form1_Load finds "DicomObjects.DicomLicense"
        /// in the loaded assembly.
        /// </summary>
        private Type DicomLicense;

        public Form1()
        {
            InitializeComponent();
        }


        private void FillBox()
        {
            // Refreshed on every fill, so the label shows whether the process runs as 32 or 64
            // bit.
            mode.Text = Environment.Is64BitProcess ? "64 bit mode" : "32 bit mode";
            
            
            checkedListBox1.Items.Clear();

            // Get current license
            PropertyInfo CurrentLicense = getPropertyUsingReflection(DicomLicense, "CurrentLicense");
            // CurrentLicense is read as a static property, so there is no target instance and no
            // index arguments.
            object CurrentLicenseObject = getValueUsingReflection(CurrentLicense,null,null);

            // If we managed to load a current license !!! then it works !! 
            if (CurrentLicenseObject != null)
            {
                // Get the MachineID
                PropertyInfo machineIdProp = getPropertyUsingReflection(CurrentLicenseObject.GetType(), "MachineID");
                // MachineID is an instance property, so it is read from the current licence object
                // rather than from the type.
                string machineIDstring = getValueUsingReflection(machineIdProp, CurrentLicenseObject).ToString();
                machineID.Text = "MachineID = " + machineIDstring;

                // Get the list of currently installed licenses
                PropertyInfo InstalledLicenses = getPropertyUsingReflection(DicomLicense, "InstalledLicenses");
                object InstalledLicencedObject = getValueUsingReflection(InstalledLicenses);

                // For each item - add it to the items in the list box
                foreach (object o in (Array)InstalledLicencedObject)
                {
                    // The raw licence objects are added rather than strings, so the list shows
                    // each object's ToString and DeleteSelectedBTN_Click can later call Delete on
                    // them directly.
                    checkedListBox1.Items.Add(o);
                }
            }
            
        }


        private void ClearAllLicenseBTN_Click(object sender, EventArgs e)
        {
            // With an empty list nothing happens, not even a refresh.
            if (checkedListBox1.Items.Count > 0)
            {
                DialogResult result = MessageBox.Show("Are you really sure?", "Delete All?",
                                                       MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (result == DialogResult.Yes)
                {
                    // Passing the Type makes runMethod look up and call a static parameterless
                    // method.
                    runMethod(DicomLicense, "DeleteAllLicenses");
                }

                // The list is rebuilt whether or not the user confirmed.
                FillBox();
            }
        }

        private void GetLicenseBTN_Click(object sender, EventArgs e)
        {
            // Get the dialog object
            PropertyInfo DicomLicenseDialog = getPropertyUsingReflection(DicomLicense, "Dialog");
            // Dialog is a static property; if it is missing the object is null and the following
            // runMethod call does nothing.
            object DicomLicenseDialogObject = getValueUsingReflection(DicomLicenseDialog);

            // Show the dialog
            runMethod(DicomLicenseDialogObject,"Show");

            // Update list box etc
            FillBox();
        }

        private void DeleteSelectedBTN_Click(object sender, EventArgs e)
        {
            // If there is none selected then bale out
            if (checkedListBox1.CheckedItems.Count == 0)
                return;

            // Really sure??
            DialogResult result = MessageBox.Show("Are you really sure?", "Delete Selected?",
                                                   MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

            // OK Cancel
            if (result == DialogResult.Yes)
            {
                // For every item selected
                for (int i = 0; i < checkedListBox1.CheckedItems.Count; i++)
                {
                    object licence = checkedListBox1.CheckedItems[i];

                    // The list is not rebuilt until after the loop, so CheckedItems and its
                    // indexes stay fixed while each licence is deleted.
                    runMethod(licence, "Delete");
                }

                // Update list box etc
                FillBox();
            }
        }

        private PropertyInfo getPropertyUsingReflection(Type objectType, string PropertyName)
        {
            // Returns null whenever no DicomLicense type has been loaded, whatever type is passed
            // in.
            if (DicomLicense == null)
                return null;

            return objectType.GetProperty(PropertyName);
        }

        private object getValueUsingReflection(PropertyInfo property, object obj = null, object[] objIndex = null)
        {
            if (property == null)
                return null;

            // A null obj reads a static property; a null objIndex suits a property that takes no
            // index.
            return property.GetValue(obj, objIndex);  
        }

        private void runMethod(object target, string MethodToRun, Type[] TypeArray = null)
        {
            if (target == null)
                return;

            // An empty type array makes GetMethod match only the overload with no parameters.
            if (TypeArray == null) TypeArray = new Type[] { };

            MethodInfo method;

            // If it is a type we need to get Static method
            if (target is Type)
                method = (target as Type).GetMethod(MethodToRun,TypeArray);
            else
                method = target.GetType().GetMethod(MethodToRun, TypeArray);
            
            // A method that does not exist is skipped silently.
            if (method != null)
            {
                // For a static method, Invoke ignores the Type passed as target; no arguments are
                // given, which matches the empty signature used in the lookup.
                method.Invoke(target, null);
            }

        }

        private void Form1_Load(object sender, EventArgs e)
        {
            string DicomObjectsDotNetDLL = "";

            // We need to load the DicomObjects - telling us to locate it
            string[] DLLFileLocation =  Directory.GetFiles(Environment.CurrentDirectory,"DicomObjects.NET.*.dll");

            // If we found it
            if (DLLFileLocation.Length > 0)
            {
                // When several versioned DLLs match, the first path GetFiles returns is used.
                DicomObjectsDotNetDLL = DLLFileLocation[0];
            }
            else
            {
                // Locate DLL
                // If it was not in the current directory try the GUI
                using (OpenFileDialog fileDialog = new OpenFileDialog())
                {
                    fileDialog.Title = "Locate DicomObjects dll";
                    fileDialog.Filter = "DLL|*.dll";
                    // Cancelling leaves the path empty, which leads to the failure message below.
                    if (fileDialog.ShowDialog() == DialogResult.OK)
                    {
                        if (string.IsNullOrEmpty(fileDialog.FileName) == false)
                        {
                           DicomObjectsDotNetDLL = fileDialog.FileName; 
                        }
                    }
                }
            }

            // Fail !!!
            if (string.IsNullOrEmpty(DicomObjectsDotNetDLL))
            {
                // The message is shown as an item in the list box.
                checkedListBox1.Items.Add("Please locate your copy of DicomObjects dll and load it at startup !");
                return;
            }

            // hook into the DLL
            Assembly a = Assembly.LoadFrom(DicomObjectsDotNetDLL);

            // get the utility class DicomLicense
            DicomLicense = a.GetType("DicomObjects.DicomLicense");

            if (DicomLicense != null)
            {
                // The list is filled only when the type was found.
                FillBox();
            }
            else
                checkedListBox1.Items.Add("Unable to load dynamic reference - " + Path.GetFileName(DicomObjectsDotNetDLL));


        }

        
    }
}

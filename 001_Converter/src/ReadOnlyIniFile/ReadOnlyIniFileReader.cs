/*
 * Reads a simple INI file once into a two-level dictionary of section, then key, to string value,
 * and answers lookups from memory. The constructor stores the path and encoding choice and calls
 * Reload, which parses the whole file and swaps in the new dictionary. GetAsBool and GetAsLong go
 * through internalGetAsType, which reads via GetAsString and parses with a TryParse method. Each
 * getter reports through hasValue whether a usable value was found, and otherwise returns the
 * caller's default.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq; // enables Enumerable.Empty<string>() for a missing file

namespace ReadOnlyIniFile
{
  public class ReadOnlyIniFileReader
  {
	#region private stuffs

        /// <summary>
        /// After Reload this always holds at least the "" section; lookups use the default
        /// case-sensitive comparer.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _data;
        private string _iniFilePath;
        private bool _isUTF8;

    private delegate bool TryParseDelegate<T>( string value, out T parsedValue);

    #endregion private stuffs

    #region Constructor

    /// <summary>
    /// Parses an ini file for key,value pairs into memory, where
    /// the structure is _data[section (SECTION only)][key]
    /// Example of "global" section %:
    /// _data[""]["variablename"] = "variablevalue"
    /// </summary>
    /// <param name="iniFilePath">the full path to your ini file, i.e.
    /// System.IO.Path.Combine( Directory.GetCurrentDirectory(), "AppSettings.ini" );
    /// </param>
    public ReadOnlyIniFileReader(string iniFilePath, bool isUTF8 = false)
   {
		_iniFilePath = iniFilePath;
        _isUTF8 = isUTF8;
        Reload();
    }

    #endregion Constructor

    #region Public methods

    public void Reload()
    {
      string[] code = null;

     try
     {
       if( File.Exists(_iniFilePath) )
       {
         // Without isUTF8, ReadAllLines detects the encoding from a byte-order mark and otherwise
         // reads UTF-8.
         code = _isUTF8 ? File.ReadAllLines(_iniFilePath, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
                        : File.ReadAllLines(_iniFilePath);
       }
     }
     catch (Exception)
     {
        // A missing or unreadable file leaves code null, which yields an empty configuration
        // instead of an error.
        code = null;
     }

      // The structure of this memory should be like so:
      // _data[section][key]
      Dictionary<string, Dictionary<string, string>> settings =
        new Dictionary<string, Dictionary<string, string>>();

      Dictionary<string, string> currentSectionSettings =
        new Dictionary<string, string>();

      string currentSection = "";
      // Lines before any section header go into the "" section.
      settings[currentSection] = currentSectionSettings;

      foreach (string codeLineRaw in code ?? Enumerable.Empty<string>() )
      {
       string codeLine = codeLineRaw.Trim();

       // Ignore empty lines
       if (codeLine.Length == 0)
       {
          continue;
       }

       // Ignore comments
       if ( codeLine.StartsWith(";") || codeLine.StartsWith("#") )
        {
          continue;
        }

        // Section (like [DEBUG], for example)
        if (codeLine.StartsWith("["))
        {
         // The name is the text between '[' and the first ']', or the rest of the line if there is
         // none; e.g. "[DEBUG] x" gives DEBUG. Names are not trimmed.
         var idx = codeLine.IndexOf(']');

         if (idx > 0)
         {
            currentSection = codeLine.Substring(1,idx-1);

         }
        else
        {
            currentSection = codeLine.Substring(1);
         }

         if(string.IsNullOrWhiteSpace(currentSection))
         {
           currentSection = ""; // unnamed sections are considered named as empty string.
         }

         // A repeated header reopens the existing section, so keys merge and later values replace
         // earlier ones.
         if (settings.ContainsKey(currentSection))
         {
          currentSectionSettings = settings[currentSection];
          }
         else
         {
          currentSectionSettings = new Dictionary<string, string>();
          settings[currentSection] = currentSectionSettings;
         }
       }
      else {
         // Divide key/value if possible
         int indexof_equal = codeLine.IndexOf('=');

        // A line without '=' is stored whole under key ""; a line starting with '=' loses every
        // leading '=', so "==x" stores x under "".
        string key = "";
        if (indexof_equal > 0) {
          key = codeLine.Substring(0, indexof_equal ).Trim();
          codeLine = codeLine.Substring(indexof_equal + 1 );
        }
        else if( indexof_equal == 0 )
        {
           codeLine = codeLine.TrimStart('=');
       }

       if(string.IsNullOrWhiteSpace(key))
       {
          key = ""; // keys that have no name ar once again considered named as empty string.
       }

       currentSectionSettings[key] = codeLine.Trim();
     }
  }

  // The new dictionary is assigned in one step, so lookups made during parsing still see the
  // previous data.
  _data = settings;
}

    public bool HasEntry(string section, string key)
    {
     // True for a present key even when its value is empty, unlike the typed getters.
     if( !_data.ContainsKey(section))
      return false;

     if (!_data[section].ContainsKey(key))
      return false;

     return true;
   }

   private T internalGetAsType<T>(string section, string key, out bool hasValue, T default_value, TryParseDelegate<T> tryParseDelegate)
   {
     string value = GetAsString(section, key, out hasValue, "");
     if(!hasValue)
     {
        return default_value;
     }
     // A blank or unparseable value reports hasValue false, so callers cannot tell it from a
     // missing key.
     if( string.IsNullOrWhiteSpace(value) )
     {
       hasValue = false;
       return default_value;
     }

     T parsedValue;
     if (!tryParseDelegate(value, out parsedValue))
     {
       hasValue = false;
       return default_value;
     }

     return parsedValue;
   }

   public string GetAsString(string section, string key, out bool hasValue, string default_value = "")
   {
    hasValue = false;
    if (!_data.ContainsKey(section))
    {
       return default_value;
    }

    var sectionData = _data[section];

    if (!sectionData.ContainsKey(key))
    {
      return default_value;
    }

    hasValue = true;
    return sectionData[key];
   }

   public bool GetAsBool(string section, string key, out bool hasValue, bool default_value=false)
   {
     // bool.TryParse accepts only true or false, in any case and with surrounding whitespace; "1"
     // or "yes" fall back to the default.
     return internalGetAsType<bool>(section, key, out hasValue, default_value, bool.TryParse);
   }

   public long GetAsLong(string section, string key, out bool hasValue, long default_value=0)
   {
     // long.TryParse uses the current culture; e.g. "4096" parses, while "4 MB" falls back to the
     // default.
     return internalGetAsType<long>(section, key, out hasValue, default_value, long.TryParse);
   }

   #endregion Public methods
 }
}

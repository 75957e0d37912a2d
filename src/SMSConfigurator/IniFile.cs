using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SMSConfigurator
{
 /// <summary>
 /// This class fully wraps the access to an ini-styled configuration file. 
 /// It makes use of the platform invoked functions within the kernel32 driver: 
 /// WritePrivateProfileString, WritePrivateProfileStruct, GetPrivateProfileString, and 
 /// GetPrivateProfileStruct. Reading and writing from the ini file is straightforward, and it does not require 
 /// you to use the Windows Registry.
 /// </summary>
 public class IniFile
 {
 private string iniFilename;
 private int bufferLen = 256;
 
 //DLL Functions
 [DllImport("kernel32", SetLastError=true)]
 private static extern int WritePrivateProfileString(string pSection, string pKey, 
          string pValue, string pFile);

[DllImport("kernel32", SetLastError=true)]
 private static extern int WritePrivateProfileStruct(string pSection, string pKey, 
          string pValue, int pValueLen, string pFile);

[DllImport("kernel32", SetLastError=true)]
 private static extern int GetPrivateProfileString(string pSection, string pKey, 
          string pDefault, byte[] prReturn, int pBufferLen, string pFile);

[DllImport("kernel32", SetLastError=true)]
 private static extern int GetPrivateProfileStruct(string pSection, string pKey, 
          byte[] prReturn, int pBufferLen, string pFile);

 //Constructors
 public IniFile(string filename)
 {
  this.iniFilename = filename;
 }

 //Read/Write Properties
 public string IniFileName
 {
  get {return this.iniFilename;}
  set {this.iniFilename = value;}
 }

 public int BufferLen 
 {
  get {return this.bufferLen;}
  set 
  {
   int returnValue;
   // The value is clamped to 1..32767, so 40000 becomes 32767 and 0 becomes 1.
   if (value > 32767)
    returnValue = 32767;
   else if (value < 1)
    returnValue = 1;
   else
    returnValue = value;
   
   this.bufferLen = returnValue;
  }
 }

 //Public - Read Methods

 /// <summary>
 /// Gets the value of a specific ini entry.
 /// </summary>
 public string ReadValue(string section, string key, string defaultValue)
 {
  return getString(section, key, defaultValue);
 }

/// <summary>
 /// Writes a string value to a specific entry, overwriting what was there 
 /// before. If the item does not yet exist, a new one will be created.
 /// </summary>
 public void WriteValue(string section, string key, string returnValue)
 {
  WritePrivateProfileString(section, key, returnValue, this.iniFilename);
 }
 
 /// <summary>
 /// Removes a specific value completely.
 /// </summary>
 public void RemoveValue(string section, string key)
 {
  // A null value makes the profile API delete the key.
  WritePrivateProfileString(section, key, null, this.iniFilename);
 }

 /// <summary>
 /// Returns a string array of values in a section.
 /// </summary>
 public void ReadValues(string section, ref System.Array returnValues)
 {
  char[] c = {'\0'};
  // A null key asks for every key name in the section, not a value.
  returnValues = getString(section, null, null)?.Split(c) ?? new string[0];
 }

 /// <summary>
 /// Returns a string array of available sections of an ini file.
 /// </summary>
 public void ReadSections(ref System.Array sections)
 {
  char[] c = {'\0'};
  // A null section asks for every section name in the file.
  sections = getString(null, null, null)?.Split(c) ?? new string[0];  
 }
 
 /// <summary>
 /// Removes all values of a specific section.
 /// </summary>
 public void RemoveSection(string section)
 {
  // A null key deletes the whole section with all its entries.
  WritePrivateProfileString(section, null, null, this.iniFilename);
 }

 //Private Helper Methods
 private string getString(string section, string key, string defaultValue)
 {
  string returnValue = defaultValue;
  // The buffer size is in bytes. Longer values or lists are cut off at bufferLen.
  byte[] ret = new byte[bufferLen];
  int bytesRead = GetPrivateProfileString(section, key, defaultValue, ret, bufferLen, this.iniFilename);
  // Zero means nothing was copied, so the caller's default is returned unchanged.
  if (bytesRead > 0)
  { 
   // The imports set no CharSet, so the Ansi functions are used and the buffer holds single-byte
   // text, decoded here with code page 1252. bytesRead never counts the terminating null.
   returnValue = Encoding.GetEncoding(1252).GetString(ret, 0, bytesRead); //windows-1252  
   // Key and section lists come back as null-separated names. Trimming trailing nulls keeps Split
   // from yielding empty entries at the end.
   returnValue = returnValue.TrimEnd(Convert.ToChar(0));
  }
  return returnValue;
 }
 }
}

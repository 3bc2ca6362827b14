using System;

/// <summary>
/// represents the readonly data of the cc_folder and cc_case_slide tables
/// </summary>
public class CaseCenterFolderData
{
  public string description { get; set; }
  /// <summary>
  /// type holds a Converter.FolderType value; other fields here are plain strings copied from the
  /// tables.
  /// </summary>
  public Converter.FolderType type { get; set; }
}

/// <summary>
/// represents the readonly data of the cc_slide table and the join table to cc_organ
/// </summary>
public class CaseCenterSlideData
{
  public string name { get; set; }
  public string description { get; set; }
  public string organ { get; set; }
  public string organvalue { get; set; }
  public string staining { get; set; }
  public string stainingvalue { get; set; }
  public string barcode { get; set; }
}

using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MIVATIX.Provider.Project.Import;
using MIVATIX.Provider.Project.Import.Model;

// Imports the spreadsheet named on the command line (xls, xlsx or ods, told by its extension) and
// prints the project as XML.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: ProjectImportExample <file.xls|file.xlsx|file.ods>");
    return 1;
}
string extension = Path.GetExtension(args[0]).TrimStart('.').ToLowerInvariant();
SourceFormat format = ProjectImporter.SourceFormats.Formats.FirstOrDefault(f => f.FileExtension == extension);
if (format == null)
{
    Console.Error.WriteLine("Not a supported format: " + string.Join(", ", ProjectImporter.SourceFormats.Formats.Select(f => f.Caption)));
    return 1;
}
MIVATIXProject project = new ProjectImporter().Import(File.ReadAllBytes(args[0]), format.Format);
new XmlSerializer(typeof(MIVATIXProject)).Serialize(Console.Out, project);
Console.WriteLine();
return 0;

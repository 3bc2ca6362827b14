/*
 * Contract for reading a model one element at a time: begin an element, read schema attributes or
 * layout table values, then end it.
 */
using MIVATIX.Provider.Project.Import.SpreadSheet.Model;

namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public interface IDocumentReader<TModel>
    {
        void BeginReadElement();
        string ReadAttribute(CoreAttribute attribute);
        bool EndReadElement();
        bool ReadTableValue(LayoutEntry entry);         
    }
}

/*
 * Contract for writing a model as elements: BeginElement, one WriteAttribute per value, then
 * EndElement; SampleWriter implements it for Core.
 */
using MIVATIX.Provider.Project.Import.SpreadSheet.Model;

namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public interface IDocumentWriter<TModel>
    {
        void WriteAttribute(string value ,CoreAttribute attribute);   
        void BeginElement();
        void EndElement();
    }
}

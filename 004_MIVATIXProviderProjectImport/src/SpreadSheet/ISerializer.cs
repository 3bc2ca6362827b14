/*
 * Pairs a model type with a document writer and reader, writing a model or filling a given
 * instance.
 */
namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public interface ISerializer<TModel>
    {
        void Serialize(IDocumentWriter<TModel> documentWriter, TModel model);
        void DeSerialize(IDocumentReader<TModel> documentReader, TModel model);
    }
}

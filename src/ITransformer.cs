/*
 * Asynchronously maps one BSON document to a transformed BSON document.
 */
using System.Threading.Tasks;
using MongoDB.Bson;

namespace Fenbeno.Connectors.SelriTo
{
    public interface ITransformer
    {
        Task<BsonDocument> Transform(BsonDocument token);
    }
}

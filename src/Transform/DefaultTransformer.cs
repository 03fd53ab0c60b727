namespace Fenbeno.Connectors.SelriTo.Transform
{
    using System.Threading.Tasks;
    using MongoDB.Bson;

    /// <summary>
    /// Default Transformer, an empty transformer that returns the original input token
    /// </summary>
    public class DefaultTransformer : ITransformer
    {
        /// <summary>
        /// Returns the same instance it receives, including null.
        /// </summary>
        public Task<BsonDocument> Transform(BsonDocument token)
        {
            return Task.FromResult(token);
        }
    }
}

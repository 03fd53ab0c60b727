/*
 * Runs a document through an ordered chain of transformers, each receiving the output of the one
 * before. A DefaultTransformer is always first, and AddTransformer appends later steps, so they
 * run in the order they are added.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Bson;

namespace Fenbeno.Connectors.SelriTo.Transform
{
    public class ContainerTransformer: ITransformer
    {
        private readonly IList<ITransformer> transformers = new List<ITransformer>();

        public ContainerTransformer()
        {
            transformers.Add(new DefaultTransformer());
        }

        public async Task<BsonDocument> Transform(BsonDocument token)
        {
            var res = token;

            foreach (var transformer in transformers)
            {
                res = await transformer.Transform(res);
            }

            return res;
        }

        public void AddTransformer(ITransformer transformer)
        {
            transformers.Add(transformer);
        }
    }
}

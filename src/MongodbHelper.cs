/*
 * Wraps a MongoDB client bound to one database name and offers insert, delete-all, count and
 * read-all operations on named collections of BSON documents. Each collection operation goes
 * through OpenCollection, which first creates the collection when it does not exist. Dropping a
 * collection or a database bypasses that step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Fenbeno.Connectors.SelriTo
{
    public class MongodbHelper
    {
        private readonly MongoClient client;
        private readonly string databaseName;
        /// <summary>
        /// Resolved from the client on each access rather than stored.
        /// </summary>
        private IMongoDatabase Database
        {
            get { return client.GetDatabase(databaseName); }
        }
        public MongodbHelper(string connectionString, string dbName)
        {
            client = new MongoClient(connectionString);
            databaseName = dbName;
        }
        private IMongoCollection<BsonDocument> OpenCollection(string collectionName)
        {
            var filter = new BsonDocument { { "name", collectionName } };
            // Lists collections filtered by name and creates the collection when none match, so
            // every call below costs an extra round trip. When two callers race here, the one
            // whose create finds the collection already made goes on with it.
            if (!Database.ListCollections(new ListCollectionsOptions { Filter = filter }).Any())
            {
                try
                {
                    // Only a NamespaceExists error is swallowed; any other failure reaches the
                    // caller.
                    Database.CreateCollection(collectionName);
                }
                catch (MongoCommandException e) when (e.CodeName == "NamespaceExists")
                {
                }
            }

            return Database.GetCollection<BsonDocument>(collectionName);
        }

        #region Public Methods
        public void InsertOne(string collectionName, BsonDocument doc)
        {
            OpenCollection(collectionName).InsertOne(doc);
        }

        public Task InsertOneAsync(string collectionName, BsonDocument doc)
        {
            return OpenCollection(collectionName).InsertOneAsync(doc);
        }

        public Task RemoveAllAsync(string collectionName)
        {
            // An empty filter document matches every document, so all of them are deleted while
            // the collection itself remains.
            return OpenCollection(collectionName).DeleteManyAsync(new BsonDocument());
        }

        public void RemoveAll(string collectionName)
        {
            OpenCollection(collectionName).DeleteMany(new BsonDocument());
        }

        public void DropCollection(string collectionName)
        {
            // Goes to the database directly, without creating the collection first.
            Database.DropCollection(collectionName);
        }

        public long Count(string collectionName)
        {
            return OpenCollection(collectionName).Count(new BsonDocument());
        }

        public Task<long> CountAsync(string collectionName)
        {
            return OpenCollection(collectionName).CountAsync(new BsonDocument());
        }
        public IAsyncCursor<BsonDocument> GetCollectionData(string collectionName) 
        {
            // Returns an open cursor over every document; the caller owns it and should dispose
            // it.
            return OpenCollection(collectionName).FindSync(new BsonDocument());
        }

        /// <summary>
        /// Takes its own database name, which need not match the one given to the constructor.
        /// </summary>
        public void DropDatabase(string dbname)
        {
            client.DropDatabase(dbname);
        }
        #endregion
    }
}

// Stand-in for MongoDB (no MongoDB server is served here): starts CongoDB, the MongoDB
// wire-protocol server of npm's @push.rocks/smartmongo, for MongoSyncService.
// Usage: node stubs/mongo.js [port]   (default 27017, on 127.0.0.1)
import { CongoServer } from '@push.rocks/smartmongo/dist_ts/congodb/index.js';
const port = Number(process.argv[2] || 27017);
await new CongoServer({ port, host: '127.0.0.1' }).start();
console.log(`mongo stand-in listening on 127.0.0.1:${port}`);

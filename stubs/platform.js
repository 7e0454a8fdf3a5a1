// Stand-in for the data platform that ApiSyncService posts to (the real platform can't be had here).
// Usage: node stubs/platform.js <port> <secretkey> <token>
// POST /any?verifycode=MD5(secretkey + body + secretkey): checks the code, the token and the body's
// fields, keeps the tables of an accepted body, answers {RetCode, RetMsg} (RetCode "0" = accepted).
// GET / returns every table received so far: {"TBLNAME": [rows...]}.
import { createServer } from 'node:http';
import { createHash } from 'node:crypto';

const [port, secretkey, token] = process.argv.slice(2);
const tables = {};

function check(url, body) {
  const code = createHash('md5').update(secretkey + body + secretkey, 'utf8').digest('hex');
  if ((url.searchParams.get('verifycode') || '').toLowerCase() !== code) return ['1001', 'verifycode mismatch'];
  let req;
  try { req = JSON.parse(body); } catch { return ['1002', 'body is not JSON']; }
  if (req.token !== token) return ['1003', 'invalid token'];
  if (req.format !== 'json' || !req.version || !req.timestamp) return ['1004', 'format, version and timestamp are required'];
  if (!req.data || typeof req.data !== 'object') return ['1005', 'data must be an object of tables'];
  for (const [name, rows] of Object.entries(req.data)) (tables[name] ||= []).push(...rows);
  return ['0', 'ok'];
}

createServer((request, response) => {
  let body = '';
  request.setEncoding('utf8');
  request.on('data', chunk => body += chunk);
  request.on('end', () => {
    response.setHeader('Content-Type', 'application/json');
    if (request.method === 'GET') return response.end(JSON.stringify(tables));
    const [RetCode, RetMsg] = check(new URL(request.url, 'http://localhost'), body);
    response.end(JSON.stringify({ RetCode, RetMsg }));
  });
}).listen(Number(port), '127.0.0.1', () => console.log(`platform stand-in listening on 127.0.0.1:${port}`));

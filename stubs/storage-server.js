// Stand-in for the two outside file stores the document vault uses, in one HTTP server (Node's
// http module) on 127.0.0.1:
//  - the GARRORA Windows Agent used by LocalStorageAgentProvider (EndpointUrl, UI default
//    http://localhost:5050):  POST /api/agent/upload?key=K (raw body = file bytes),
//    GET /api/agent/download?key=K (bytes, or 404), GET /api/agent/health (200 JSON);
//  - an S3-compatible object store used by S3CompatibleStorageProvider (EndpointUrl, unsigned
//    requests): PUT /{bucket}/{key...} stores, GET /{bucket}/{key...} fetches (query string such
//    as ?token=..&expires=.. is ignored), GET / answers 200 with the bucket list.
// Files are kept on disk, one <encoded key>.bin with the bytes and one <encoded key>.json with
// content type, size, sha256 and md5, under <storage>/agent/ and <storage>/s3/<bucket>/.
// Keys are encoded with encodeURIComponent, so "a/b c.pdf" is stored as "a%2Fb%20c.pdf.bin".
//
// Settings: STUB_HOST (127.0.0.1), STUB_STORAGE_PORT (5050), STUB_STORAGE_DIR (<stubs>/data/storage).
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const HOST = process.env.STUB_HOST || '127.0.0.1';
const PORT = parseInt(process.env.STUB_STORAGE_PORT || '5050', 10);
const DATA_DIR = process.env.STUB_DATA_DIR || path.join(__dirname, 'data');
const STORAGE_DIR = process.env.STUB_STORAGE_DIR || path.join(DATA_DIR, 'storage');
const AGENT_DIR = path.join(STORAGE_DIR, 'agent');
const S3_DIR = path.join(STORAGE_DIR, 's3');
const MAX_BYTES = 200 * 1024 * 1024;

fs.mkdirSync(AGENT_DIR, { recursive: true });
fs.mkdirSync(S3_DIR, { recursive: true });

const badRequest = (msg) => Object.assign(new Error(msg), { status: 400 });

// One flat file name per key; '/' and '..' cannot escape the folder once encoded.
function fileBase(dir, key) {
  if (!key) throw badRequest('key is required');
  const name = encodeURIComponent(key);
  if (name === '.' || name === '..') throw badRequest('invalid key');
  if (name.length > 240) throw badRequest('key too long');
  return path.join(dir, name);
}

function validBucket(bucket) {
  if (!bucket || bucket === '.' || bucket === '..' || bucket.includes('/') || bucket.includes('\\')) throw badRequest('invalid bucket');
  return bucket;
}

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    let size = 0;
    req.on('data', (c) => {
      size += c.length;
      if (size > MAX_BYTES) { reject(Object.assign(new Error('body too large'), { status: 413 })); req.destroy(); return; }
      chunks.push(c);
    });
    req.on('end', () => resolve(Buffer.concat(chunks)));
    req.on('error', reject);
  });
}

function store(base, key, bytes, contentType) {
  fs.mkdirSync(path.dirname(base), { recursive: true });
  const meta = {
    key,
    contentType: contentType || 'application/octet-stream',
    size: bytes.length,
    sha256: crypto.createHash('sha256').update(bytes).digest('hex'),
    md5: crypto.createHash('md5').update(bytes).digest('hex'),
    storedAt: new Date().toISOString(),
  };
  fs.writeFileSync(base + '.bin', bytes);
  fs.writeFileSync(base + '.json', JSON.stringify(meta, null, 2));
  return meta;
}

function load(base) {
  if (!fs.existsSync(base + '.bin')) return null;
  const bytes = fs.readFileSync(base + '.bin');
  let meta = {};
  try { meta = JSON.parse(fs.readFileSync(base + '.json', 'utf8')); } catch { /* bytes only */ }
  return { bytes, meta };
}

function sendJson(res, status, obj, headers = {}) {
  const text = JSON.stringify(obj);
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': Buffer.byteLength(text), ...headers });
  res.end(text);
}

function sendXml(res, status, xml, headers = {}) {
  const text = `<?xml version="1.0" encoding="UTF-8"?>\n${xml}`;
  res.writeHead(status, { 'Content-Type': 'application/xml', 'Content-Length': Buffer.byteLength(text), ...headers });
  res.end(text);
}

function sendFile(res, file, head) {
  res.writeHead(200, {
    'Content-Type': file.meta.contentType || 'application/octet-stream',
    'Content-Length': file.bytes.length,
    ...(file.meta.md5 ? { ETag: `"${file.meta.md5}"` } : {}),
    ...(file.meta.storedAt ? { 'Last-Modified': new Date(file.meta.storedAt).toUTCString() } : {}),
  });
  res.end(head ? undefined : file.bytes);
}

const esc = (s) => String(s).replace(/[<>&'"]/g, (c) => ({ '<': '&lt;', '>': '&gt;', '&': '&amp;', "'": '&apos;', '"': '&quot;' })[c]);

async function agent(req, res, url, p) {
  if (req.method === 'GET' && p === '/api/agent/health') {
    const files = fs.readdirSync(AGENT_DIR).filter((f) => f.endsWith('.bin')).length;
    return sendJson(res, 200, { status: 'healthy', service: 'GARRORA storage agent stand-in', files, time: new Date().toISOString() });
  }
  if (req.method === 'POST' && p === '/api/agent/upload') {
    const key = url.searchParams.get('key');
    const base = fileBase(AGENT_DIR, key);
    const meta = store(base, key, await readBody(req), req.headers['content-type']);
    console.log(`[storage] agent upload ${key} (${meta.size} bytes)`);
    return sendJson(res, 200, { success: true, key, size: meta.size, sha256: meta.sha256, contentType: meta.contentType });
  }
  if ((req.method === 'GET' || req.method === 'HEAD') && p === '/api/agent/download') {
    const key = url.searchParams.get('key');
    const file = load(fileBase(AGENT_DIR, key));
    if (!file) return sendJson(res, 404, { success: false, error: 'File not found', key });
    return sendFile(res, file, req.method === 'HEAD');
  }
  return sendJson(res, 404, { error: `No route for ${req.method} ${p}` });
}

async function s3(req, res, url) {
  const parts = url.pathname.split('/').slice(1).map((s) => decodeURIComponent(s));
  if (parts.length === 1 && parts[0] === '') {
    if (req.method !== 'GET' && req.method !== 'HEAD') return sendJson(res, 405, { error: 'Method not allowed' });
    const buckets = fs.readdirSync(S3_DIR, { withFileTypes: true }).filter((d) => d.isDirectory()).map((d) => d.name);
    return sendXml(res, 200, `<ListAllMyBucketsResult><Owner><ID>stub</ID></Owner><Buckets>${buckets.map((b) => `<Bucket><Name>${esc(b)}</Name></Bucket>`).join('')}</Buckets></ListAllMyBucketsResult>`);
  }
  const bucket = validBucket(parts[0]);
  const key = parts.slice(1).join('/');
  if (!key) return sendXml(res, 400, `<Error><Code>InvalidRequest</Code><Message>Object key is required</Message><BucketName>${esc(bucket)}</BucketName></Error>`);
  const base = fileBase(path.join(S3_DIR, bucket), key);
  if (req.method === 'PUT') {
    const meta = store(base, key, await readBody(req), req.headers['content-type']);
    console.log(`[storage] s3 put ${bucket}/${key} (${meta.size} bytes)`);
    res.writeHead(200, { ETag: `"${meta.md5}"`, 'Content-Length': 0 });
    return res.end();
  }
  if (req.method === 'GET' || req.method === 'HEAD') {
    const file = load(base);
    if (!file) return sendXml(res, 404, `<Error><Code>NoSuchKey</Code><Message>The specified key does not exist.</Message><Key>${esc(key)}</Key><BucketName>${esc(bucket)}</BucketName></Error>`);
    return sendFile(res, file, req.method === 'HEAD');
  }
  return sendXml(res, 405, `<Error><Code>MethodNotAllowed</Code><Message>The specified method is not allowed against this resource.</Message></Error>`);
}

const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, `http://${req.headers.host || HOST}`);
  const p = url.pathname.replace(/\/+$/, '');
  try {
    if (p === '/api/agent' || p.startsWith('/api/agent/')) return await agent(req, res, url, p);
    return await s3(req, res, url);
  } catch (e) {
    if (!res.headersSent) sendJson(res, e.status || (e instanceof URIError ? 400 : 500), { error: e.message });
    else res.destroy();
  }
});

server.on('error', (err) => { console.error('[storage] error:', err.message); process.exit(1); });
server.listen(PORT, HOST, () => console.log(`[storage] listening on http://${HOST}:${PORT}, files under ${STORAGE_DIR}`));
for (const sig of ['SIGINT', 'SIGTERM']) process.on(sig, () => server.close(() => process.exit(0)));

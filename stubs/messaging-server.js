// Stand-in for the messaging providers the app sends SMS and WhatsApp through, in one HTTP server
// (Node's http module) on 127.0.0.1:
//  - the local Baileys WhatsApp bridge (BaileysQrPairingDialog, ProductionWhatsAppSender BAILEYS):
//      GET /api/status, GET /api/qr, POST /api/logout, POST /api/send (+ alias /api/whatsapp/send)
//      POST /api/pair is a test hook that plays "the phone scanned the QR code".
//  - MSG91 SMS Flow API:            POST /api/v5/flow   (control.msg91.com in production)
//  - MSG91 WhatsApp outbound API:   POST /api/v5/whatsapp/... (api.msg91.com in production)
//  - Twilio Messages API:           POST /2010-04-01/Accounts/{sid}/Messages.json (form-encoded)
//  - Meta WhatsApp Cloud API:       POST /{version}/{phoneNumberId}/messages (graph.facebook.com)
//  - a custom SMS HTTP gateway:     GET or POST /sms/send
// Every message it accepts is appended as one JSON line to the messages file; GET /api/messages
// lists them. Answers are built from the request, in each provider's usual shape, and requests
// that the real provider would refuse (no credentials, no recipient, ...) are refused the same way.
//
// Settings: STUB_HOST (127.0.0.1), STUB_MSG_PORT (3000), STUB_DATA_DIR (<stubs>/data),
//   STUB_MESSAGES_FILE (<data>/messages.jsonl), STUB_WA_STATE_FILE (<data>/baileys-session.json),
//   STUB_WA_AUTOPAIR_SECONDS (5; the bridge counts as paired this many seconds after it first
//   issued a QR code; 0 = only POST /api/pair pairs), STUB_WA_PHONE (919800000000),
//   STUB_WA_NAME (GARRORA Stub), STUB_WA_API_KEY (unset; when set, the bridge routes need header
//   x-api-key or "Authorization: Bearer <key>").
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const QRCode = require('qrcode');

const HOST = process.env.STUB_HOST || '127.0.0.1';
const PORT = parseInt(process.env.STUB_MSG_PORT || '3000', 10);
const DATA_DIR = process.env.STUB_DATA_DIR || path.join(__dirname, 'data');
const MESSAGES_FILE = process.env.STUB_MESSAGES_FILE || path.join(DATA_DIR, 'messages.jsonl');
const STATE_FILE = process.env.STUB_WA_STATE_FILE || path.join(DATA_DIR, 'baileys-session.json');
const AUTOPAIR_SECONDS = parseFloat(process.env.STUB_WA_AUTOPAIR_SECONDS || '5');
const WA_PHONE = process.env.STUB_WA_PHONE || '919800000000';
const WA_NAME = process.env.STUB_WA_NAME || 'GARRORA Stub';
const WA_API_KEY = process.env.STUB_WA_API_KEY || '';
const MAX_BODY = 1024 * 1024;

fs.mkdirSync(path.dirname(MESSAGES_FILE), { recursive: true });
fs.mkdirSync(path.dirname(STATE_FILE), { recursive: true });

// ── helpers ────────────────────────────────────────────────────────────────────────────────
function send(res, status, body, headers = {}) {
  const text = typeof body === 'string' ? body : JSON.stringify(body);
  res.writeHead(status, {
    'Content-Type': typeof body === 'string' ? 'text/plain; charset=utf-8' : 'application/json; charset=utf-8',
    'Content-Length': Buffer.byteLength(text),
    ...headers,
  });
  res.end(text);
}

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    let size = 0;
    req.on('data', (c) => {
      size += c.length;
      if (size > MAX_BODY) { reject(Object.assign(new Error('body too large'), { status: 413 })); req.destroy(); return; }
      chunks.push(c);
    });
    req.on('end', () => resolve(Buffer.concat(chunks).toString('utf8')));
    req.on('error', reject);
  });
}

// Parses JSON or form bodies; anything else is kept as text.
function parseBody(raw, contentType) {
  const ct = (contentType || '').toLowerCase();
  if (!raw) return {};
  if (ct.includes('application/x-www-form-urlencoded')) return Object.fromEntries(new URLSearchParams(raw));
  if (ct.includes('json') || /^\s*[{[]/.test(raw)) {
    try { return JSON.parse(raw); } catch { throw Object.assign(new Error('invalid JSON body'), { status: 400 }); }
  }
  return { text: raw };
}

const INTERESTING_HEADERS = ['content-type', 'authorization', 'authkey', 'x-api-key', 'user-agent'];

function record(route, req, url, body, to, text) {
  const entry = {
    id: crypto.randomUUID(),
    receivedAt: new Date().toISOString(),
    route,
    method: req.method,
    path: url.pathname,
    query: Object.fromEntries(url.searchParams),
    headers: Object.fromEntries(INTERESTING_HEADERS.filter((h) => req.headers[h] !== undefined).map((h) => [h, req.headers[h]])),
    to: [].concat(to).map(digits).filter(Boolean),
    text,
    body,
  };
  fs.appendFileSync(MESSAGES_FILE, JSON.stringify(entry) + '\n');
  console.log(`[messaging] ${route} -> ${entry.to.join(', ')}`);
  return entry;
}

function readMessages() {
  if (!fs.existsSync(MESSAGES_FILE)) return [];
  return fs.readFileSync(MESSAGES_FILE, 'utf8').split('\n').filter(Boolean).map((l) => JSON.parse(l));
}

const digits = (v) => String(v ?? '').replace(/@.*$/, '').replace(/\D/g, '');
const hex = (n) => crypto.randomBytes(n).toString('hex');
const first = (obj, names) => { for (const n of names) if (obj[n] !== undefined && obj[n] !== '') return obj[n]; return undefined; };

// ── Baileys bridge session (kept in a file so a restart keeps the pairing) ──────────────────
let wa = { connected: false, user: null, qrToken: null, qrIssuedAt: null };
try { wa = { ...wa, ...JSON.parse(fs.readFileSync(STATE_FILE, 'utf8')) }; } catch { /* first start */ }
const saveWa = () => fs.writeFileSync(STATE_FILE, JSON.stringify(wa, null, 2));

function pair(phone, name) {
  wa.connected = true;
  wa.user = { phone: digits(phone) || WA_PHONE, name: name || WA_NAME };
  wa.qrToken = null;
  wa.qrIssuedAt = null;
  saveWa();
  console.log(`[messaging] baileys paired as ${wa.user.phone}`);
}

// Auto-pairing: counts as scanned once a QR has been out for AUTOPAIR_SECONDS.
function checkAutoPair() {
  if (!wa.connected && wa.qrIssuedAt && AUTOPAIR_SECONDS > 0 && Date.now() - wa.qrIssuedAt >= AUTOPAIR_SECONDS * 1000) pair();
}

function bridgeAuthorized(req) {
  if (!WA_API_KEY) return true;
  const auth = req.headers.authorization || '';
  return req.headers['x-api-key'] === WA_API_KEY || auth === `Bearer ${WA_API_KEY}`;
}

async function baileys(req, res, url, body) {
  if (!bridgeAuthorized(req)) return send(res, 401, { success: false, error: 'Unauthorized: invalid API key' });
  const p = url.pathname.replace(/\/+$/, '');
  if (req.method === 'GET' && p === '/api/status') {
    checkAutoPair();
    return send(res, 200, { connected: wa.connected, user: wa.connected ? wa.user : null });
  }
  if (req.method === 'GET' && p === '/api/qr') {
    checkAutoPair();
    if (wa.connected) return send(res, 200, { connected: true, qrImage: null, message: 'Already connected' });
    if (!wa.qrToken) {
      wa.qrToken = `garrora-pair:${hex(16)}`;
      wa.qrIssuedAt = Date.now();
      saveWa();
    }
    const qrImage = await QRCode.toDataURL(wa.qrToken, { type: 'image/png', width: 240, margin: 1 });
    return send(res, 200, { connected: false, qr: wa.qrToken, qrImage });
  }
  if (req.method === 'POST' && p === '/api/pair') {
    if (!wa.qrToken) return send(res, 409, { success: false, error: 'No QR code issued yet; GET /api/qr first' });
    if (body.token && body.token !== wa.qrToken) return send(res, 400, { success: false, error: 'QR token does not match' });
    pair(body.phone, body.name);
    return send(res, 200, { success: true, connected: true, user: wa.user });
  }
  if (req.method === 'POST' && p === '/api/logout') {
    const was = wa.connected;
    wa = { connected: false, user: null, qrToken: null, qrIssuedAt: null };
    saveWa();
    return send(res, 200, { success: true, message: was ? 'Logged out' : 'Not connected' });
  }
  if (req.method === 'POST' && (p === '/api/send' || p === '/api/whatsapp/send')) {
    checkAutoPair();
    const number = digits(body.number);
    if (!number) return send(res, 400, { success: false, error: 'number is required' });
    if (typeof body.message !== 'string') return send(res, 400, { success: false, error: 'message is required' });
    if (!wa.connected) return send(res, 503, { success: false, error: 'WhatsApp session is not connected; scan the QR code first' });
    const jid = `${number}@s.whatsapp.net`;
    const entry = record('baileys.send', req, url, body, number, body.message);
    return send(res, 200, { success: true, messageId: `3EB0${hex(8).toUpperCase()}`, to: jid, message: body.message, recordId: entry.id });
  }
  return null;
}

// ── MSG91 ────────────────────────────────────────────────────────────────────────────────────
function msg91Auth(req, url) { return req.headers.authkey || url.searchParams.get('authkey'); }

function msg91Flow(req, res, url, body) {
  if (!msg91Auth(req, url)) return send(res, 401, { type: 'error', message: 'Authentication failure' });
  const templateId = body.template_id || body.flow_id;
  if (!templateId) return send(res, 400, { type: 'error', message: 'template_id missing' });
  // Either a "recipients" list (current flow API) or a top-level "mobiles" (older flow API).
  const recipients = Array.isArray(body.recipients) ? body.recipients : (body.mobiles ? [body] : []);
  const to = recipients.flatMap((r) => String(r.mobiles || '').split(',')).map(digits).filter(Boolean);
  if (!to.length) return send(res, 400, { type: 'error', message: 'Mobile number not found' });
  const FLOW_KEYS = ['mobiles', 'template_id', 'flow_id', 'sender', 'short_url', 'recipients', 'realTimeResponse'];
  const vars = recipients.map((r) => Object.fromEntries(Object.entries(r).filter(([k]) => !FLOW_KEYS.includes(k))));
  record('msg91.sms.flow', req, url, body, to, JSON.stringify(vars.length === 1 ? vars[0] : vars));
  return send(res, 200, { type: 'success', message: hex(12) });
}

function msg91WhatsApp(req, res, url, body) {
  if (!msg91Auth(req, url)) return send(res, 401, { status: 'fail', hasError: true, data: null, errors: 'Authentication failure' });
  if (!body.integrated_number) return send(res, 400, { status: 'fail', hasError: true, data: null, errors: 'integrated_number is required' });
  const payload = body.payload || {};
  const tpl = payload.template || {};
  const to = [
    ...(tpl.to_and_components || []).flatMap((t) => [].concat(t.to || [])),
    ...[].concat(payload.to || body.recipient_number || []),
  ].map(digits).filter(Boolean);
  if (!to.length) return send(res, 400, { status: 'fail', hasError: true, data: null, errors: 'recipient number is required' });
  const text = (payload.text && payload.text.body) || body.text || (tpl.name ? `template:${tpl.name}` : '');
  record('msg91.whatsapp', req, url, body, to, text);
  return send(res, 200, { status: 'success', hasError: false, data: { request_id: hex(12), message: `${to.length} message(s) queued` }, errors: null });
}

// ── Twilio ───────────────────────────────────────────────────────────────────────────────────
function twilio(req, res, url, body, accountSid) {
  const err = (status, code, message) => send(res, status, { code, message, more_info: `https://www.twilio.com/docs/errors/${code}`, status });
  const m = /^Basic (.+)$/.exec(req.headers.authorization || '');
  const [user, pass] = m ? Buffer.from(m[1], 'base64').toString('utf8').split(/:(.*)/s) : [];
  if (!user || !pass || user !== accountSid) return err(401, 20003, 'Authenticate');
  if (!body.To) return err(400, 21604, "A 'To' phone number is required.");
  if (!body.From && !body.MessagingServiceSid) return err(400, 21603, "A 'From' phone number is required.");
  if (!body.Body && !body.MediaUrl && !body.ContentSid) return err(400, 21602, 'Message body is required.');
  const sid = `SM${hex(16)}`;
  const now = new Date().toUTCString().replace('GMT', '+0000');
  record('twilio.messages', req, url, body, body.To, body.Body || '');
  return send(res, 201, {
    sid, account_sid: accountSid, to: body.To, from: body.From || null,
    messaging_service_sid: body.MessagingServiceSid || null, body: body.Body || '',
    status: body.MessagingServiceSid && !body.From ? 'accepted' : 'queued',
    num_segments: String(Math.max(1, Math.ceil((body.Body || '').length / 160))), num_media: body.MediaUrl ? '1' : '0',
    direction: 'outbound-api', api_version: '2010-04-01', price: null, price_unit: 'USD',
    error_code: null, error_message: null, date_created: now, date_updated: now, date_sent: null,
    uri: `/2010-04-01/Accounts/${accountSid}/Messages/${sid}.json`,
    subresource_uris: { media: `/2010-04-01/Accounts/${accountSid}/Messages/${sid}/Media.json` },
  });
}

// ── Meta WhatsApp Cloud API ──────────────────────────────────────────────────────────────────
function meta(req, res, url, body, phoneNumberId) {
  const err = (status, code, message) => send(res, status, { error: { message, type: 'OAuthException', code, fbtrace_id: hex(8) } });
  if (!/^Bearer \S+/.test(req.headers.authorization || '')) return err(401, 190, 'An access token is required to request this resource.');
  if (body.messaging_product !== 'whatsapp') return err(400, 100, '(#100) The parameter messaging_product is required.');
  if (!body.to) return err(400, 100, '(#100) The parameter to is required.');
  const type = body.type || 'text';
  let text = '';
  if (type === 'text') {
    if (!body.text || !body.text.body) return err(400, 100, '(#100) The parameter text[\'body\'] is required.');
    text = body.text.body;
  } else if (type === 'template') {
    if (!body.template || !body.template.name) return err(400, 100, '(#100) The parameter template[\'name\'] is required.');
    const params = (body.template.components || []).flatMap((c) => (c.parameters || []).map((p) => p.text ?? ''));
    text = `template:${body.template.name}${params.length ? ' ' + JSON.stringify(params) : ''}`;
  }
  record('meta.messages', req, url, { phoneNumberId, ...body }, digits(body.to), text);
  const message = { id: `wamid.${Buffer.from(hex(18)).toString('base64')}` };
  if (type === 'template') message.message_status = 'accepted';
  return send(res, 200, { messaging_product: 'whatsapp', contacts: [{ input: String(body.to), wa_id: digits(body.to) }], messages: [message] });
}

// ── custom SMS gateway (GET query or POST JSON/form) ─────────────────────────────────────────
function customSms(req, res, url, body) {
  const params = { ...Object.fromEntries(url.searchParams), ...body };
  const to = first(params, ['to', 'phone', 'mobile', 'mobiles', 'number', 'recipient']);
  const text = first(params, ['message', 'text', 'msg', 'body', 'sms']);
  if (!to) return send(res, 400, { status: 'error', error: 'recipient (to) is required' });
  if (text === undefined) return send(res, 400, { status: 'error', error: 'message is required' });
  const list = String(to).split(',').map(digits).filter(Boolean);
  const entry = record('custom.sms', req, url, params, list, String(text));
  return send(res, 200, { status: 'success', id: entry.id, to: list, message: String(text) });
}

// ── router ───────────────────────────────────────────────────────────────────────────────────
const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, `http://${req.headers.host || HOST}`);
  const p = url.pathname.replace(/\/+$/, '') || '/';
  try {
    const body = req.method === 'GET' || req.method === 'HEAD' ? {} : parseBody(await readBody(req), req.headers['content-type']);

    if (req.method === 'GET' && p === '/api/messages') {
      let list = readMessages();
      if (url.searchParams.get('route')) list = list.filter((m) => m.route.startsWith(url.searchParams.get('route')));
      if (url.searchParams.get('to')) list = list.filter((m) => m.to.includes(digits(url.searchParams.get('to'))));
      return send(res, 200, list);
    }
    if (p.startsWith('/api/') && !p.startsWith('/api/v5/')) {
      const done = await baileys(req, res, url, body);
      if (done !== null) return;
    }
    if (req.method === 'POST' && p === '/api/v5/flow') return msg91Flow(req, res, url, body);
    if (req.method === 'POST' && p.startsWith('/api/v5/whatsapp/')) return msg91WhatsApp(req, res, url, body);
    let m = /^\/2010-04-01\/Accounts\/([^/]+)\/Messages\.json$/.exec(p);
    if (req.method === 'POST' && m) return twilio(req, res, url, body, decodeURIComponent(m[1]));
    m = /^\/v\d+(?:\.\d+)?\/([^/]+)\/messages$/.exec(p);
    if (req.method === 'POST' && m) return meta(req, res, url, body, decodeURIComponent(m[1]));
    if ((req.method === 'GET' || req.method === 'POST') && p === '/sms/send') return customSms(req, res, url, body);
    if (req.method === 'GET' && p === '/') return send(res, 200, { service: 'GARRORA messaging stand-in', port: PORT });
    return send(res, 404, { error: `No route for ${req.method} ${url.pathname}` });
  } catch (e) {
    return send(res, e.status || 500, { error: e.message });
  }
});

server.on('error', (err) => { console.error('[messaging] error:', err.message); process.exit(1); });
server.listen(PORT, HOST, () => console.log(`[messaging] listening on http://${HOST}:${PORT}, recording to ${MESSAGES_FILE}`));
for (const sig of ['SIGINT', 'SIGTERM']) process.on(sig, () => server.close(() => process.exit(0)));

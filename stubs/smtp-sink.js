// Stand-in for the SMTP server that ProductionEmailSender talks to (System.Net.Mail.SmtpClient,
// GatewaySettings.SmtpHost/SmtpPort, e.g. smtp.office365.com:587 in production).
// It is a real SMTP server (npm package `smtp-server`) on 127.0.0.1 that accepts every message,
// with or without AUTH (any user/password is accepted, PLAIN or LOGIN), without TLS (STARTTLS is
// not offered, so the app must use SmtpEnableSsl = false), and writes each received message as a
// raw .eml file into the mail folder. The envelope (MAIL FROM, RCPT TO, AUTH user) is added at the
// top of the file as X-Envelope-From / X-Envelope-To / X-Auth-User headers, so Bcc recipients show.
//
// Settings: STUB_HOST (127.0.0.1), STUB_SMTP_PORT (2525), STUB_MAIL_DIR (<stubs>/data/mail),
//           STUB_SMTP_MAX_BYTES (26214400).
'use strict';
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { SMTPServer } = require('smtp-server');

const HOST = process.env.STUB_HOST || '127.0.0.1';
const PORT = parseInt(process.env.STUB_SMTP_PORT || '2525', 10);
const DATA_DIR = process.env.STUB_DATA_DIR || path.join(__dirname, 'data');
const MAIL_DIR = process.env.STUB_MAIL_DIR || path.join(DATA_DIR, 'mail');
const MAX_BYTES = parseInt(process.env.STUB_SMTP_MAX_BYTES || String(25 * 1024 * 1024), 10);

fs.mkdirSync(MAIL_DIR, { recursive: true });

const server = new SMTPServer({
  name: 'smtp-sink.local',
  banner: 'GARRORA SMTP sink (stand-in)',
  authOptional: true,        // mail without AUTH is accepted
  allowInsecureAuth: true,   // AUTH over plain TCP (no TLS here)
  authMethods: ['PLAIN', 'LOGIN'],
  disabledCommands: ['STARTTLS'],
  size: MAX_BYTES,
  rejectOversized: true,
  logger: false,
  onAuth(auth, session, callback) {
    // Any credentials are accepted; the user name is kept with the message.
    callback(null, { user: auth.username || 'anonymous' });
  },
  onData(stream, session, callback) {
    const chunks = [];
    stream.on('data', (c) => chunks.push(c));
    stream.on('error', callback);
    stream.on('end', () => {
      if (stream.sizeExceeded) return callback(); // server answers 552 itself
      const from = (session.envelope.mailFrom && session.envelope.mailFrom.address) || '';
      const to = session.envelope.rcptTo.map((r) => r.address);
      let head = `X-Envelope-From: <${from}>\r\nX-Envelope-To: ${to.map((a) => `<${a}>`).join(', ')}\r\n`;
      if (session.user) head += `X-Auth-User: ${session.user}\r\n`;
      const stamp = new Date().toISOString().replace(/[:.]/g, '-');
      const id = crypto.randomBytes(4).toString('hex');
      const file = path.join(MAIL_DIR, `${stamp}-${id}.eml`);
      try {
        fs.writeFileSync(file, Buffer.concat([Buffer.from(head, 'ascii'), ...chunks]));
      } catch (err) {
        return callback(err);
      }
      console.log(`[smtp-sink] ${from} -> ${to.join(', ')} saved ${path.basename(file)}`);
      callback(null, `Message queued as ${id}`);
    });
  },
});

server.on('error', (err) => {
  console.error('[smtp-sink] error:', err.message);
  if (err.code === 'EADDRINUSE') process.exit(1);
});

server.listen(PORT, HOST, () => {
  console.log(`[smtp-sink] listening on smtp://${HOST}:${PORT}, writing to ${MAIL_DIR}`);
});

for (const sig of ['SIGINT', 'SIGTERM']) process.on(sig, () => server.close(() => process.exit(0)));

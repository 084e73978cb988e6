// Stand-in for the login server (an OpenID Connect identity provider) and the device-data REST
// backend in the cloud, on 127.0.0.1. Users, passwords, roles, the token lifetime and the
// introspection secret come from a JSON file; see cloud-users.json.
// Usage: node cloud-server.js <users.json> [port=5080] [token lifetime in s, else the file's]
//   GET  /Account/Login      login form with a __RequestVerificationToken
//   POST /Account/Login      known credentials and token give a page whose first value='…' is a code
//   POST /connect/token      grant types authorization_code and refresh_token; a JWT access token
//   POST /connect/introspect {"active": true|false} for a token (Basic auth: introspection)
//   PUT  /<path>             stores the JSON body (a record with serialNumber and articleNumber)
//   GET  /<path>?serialNumber=…[&articleNumber=…]  stored records: a list, or one record
// Data paths need a bearer token this server issued and that has not expired, else 401.
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');

const config = JSON.parse(fs.readFileSync(process.argv[2], 'utf8'));
const port = +(process.argv[3] || 5080);
const issuer = `http://127.0.0.1:${port}`;
const expiresIn = +(process.argv[4] || config.expiresIn);
const key = crypto.randomBytes(32);
const verificationTokens = new Set();
const codes = new Map();         // code -> user
const refreshTokens = new Map(); // refresh token -> user
const accessTokens = new Map();  // access token -> expiry (ms)
const records = new Map();       // path -> [record]

const random = () => crypto.randomBytes(16).toString('hex');
const base64url = (text) => Buffer.from(text).toString('base64url');

function loginForm() {
  const token = random();
  verificationTokens.add(token);
  return '<html><body><form method="post" action="/Account/Login">' +
    '<input name="Username" /><input name="Password" type="password" />' +
    `<input name="__RequestVerificationToken" type="hidden" value="${token}" /></form></body></html>`;
}

function issueTokens(user) {
  const now = Math.floor(Date.now() / 1000);
  const body = { iss: issuer, sub: user.username, role: user.roles, jti: random(), iat: now, exp: now + expiresIn };
  const unsigned = `${base64url(JSON.stringify({ alg: 'HS256', typ: 'JWT' }))}.${base64url(JSON.stringify(body))}`;
  const accessToken = `${unsigned}.${crypto.createHmac('sha256', key).update(unsigned).digest('base64url')}`;
  const refreshToken = random();
  accessTokens.set(accessToken, Date.now() + expiresIn * 1000);
  refreshTokens.set(refreshToken, user);
  return { id_token: unsigned + '.', access_token: accessToken, expires_in: expiresIn, token_type: 'Bearer',
    refresh_token: refreshToken, scope: 'openid offline_access' };
}

const active = (token) => accessTokens.has(token) && accessTokens.get(token) > Date.now();

// A record's field, whatever the case of its name.
function field(record, name) {
  const found = Object.keys(record).find((k) => k.toLowerCase() === name.toLowerCase());
  return found === undefined ? undefined : String(record[found]);
}

function send(response, status, body, type = 'application/json') {
  response.writeHead(status, { 'Content-Type': type });
  response.end(typeof body === 'string' ? body : JSON.stringify(body));
}

function handle(request, response, text) {
  const url = new URL(request.url, issuer);
  const form = Object.fromEntries(new URLSearchParams(text));
  const route = `${request.method} ${url.pathname.toLowerCase()}`;

  if (route === 'GET /account/login') return send(response, 200, loginForm(), 'text/html');
  if (route === 'POST /account/login') {
    const user = config.users.find((u) => u.username === form.Username && u.password === form.Password);
    if (!user || !verificationTokens.delete(form.__RequestVerificationToken)) {
      return send(response, 200, loginForm(), 'text/html');
    }
    const code = random();
    codes.set(code, user);
    return send(response, 200, `<html><body><form method='post' action='${form.ReturnUrl || ''}'>` +
      `<input type='hidden' name='code' value='${code}' /></form></body></html>`, 'text/html');
  }
  if (route === 'POST /connect/token') {
    const grants = { authorization_code: [codes, form.code], refresh_token: [refreshTokens, form.refresh_token] };
    const [store, value] = grants[form.grant_type] || [new Map()];
    const user = store.get(value);
    if (!user) return send(response, 400, { error: 'invalid_grant' });
    store.delete(value);
    return send(response, 200, issueTokens(user));
  }
  if (route === 'POST /connect/introspect') {
    const expected = 'Basic ' + Buffer.from(`introspection:${config.introspectionSecret}`).toString('base64');
    if (request.headers.authorization !== expected) return send(response, 401, { error: 'invalid_client' });
    return send(response, 200, { active: active(form.token) });
  }
  if (url.pathname === '/' && request.method === 'GET') return send(response, 200, { status: 'up' });

  const bearer = (request.headers.authorization || '').replace(/^Bearer /, '');
  if (!active(bearer)) return send(response, 401, { error: 'unauthorized' });
  const list = records.get(url.pathname) || [];
  if (request.method === 'PUT') {
    const record = JSON.parse(text);
    const same = (r) => ['serialNumber', 'articleNumber'].every((n) => field(r, n) === field(record, n));
    records.set(url.pathname, list.filter((r) => !same(r)).concat([record]));
    return send(response, 200, record);
  }
  if (request.method === 'GET') {
    const serial = url.searchParams.get('serialNumber');
    const article = url.searchParams.get('articleNumber');
    const found = list.filter((r) => field(r, 'serialNumber') === serial &&
      (article === null || field(r, 'articleNumber') === article));
    if (article === null) return send(response, 200, found);
    return found.length ? send(response, 200, found[0]) : send(response, 404, '');
  }
  return send(response, 405, { error: 'method not allowed' });
}

http.createServer((request, response) => {
  let text = '';
  request.on('data', (chunk) => { text += chunk; });
  request.on('end', () => {
    try {
      handle(request, response, text);
    } catch (error) {
      send(response, 400, { error: error.message });
    }
  });
}).listen(port, '127.0.0.1', () => console.log(`cloud stand-in on ${issuer}`));

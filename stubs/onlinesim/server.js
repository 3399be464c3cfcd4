// Stand-in for the OnlineSIM server: socket.io namespace /numbers, REST /api/..., control calls under /control/...
const http = require('http');
const { Server } = require('socket.io');

// Настройки: --port/--token/--balance или ONLINESIM_PORT/ONLINESIM_TOKEN/ONLINESIM_BALANCE
function setting(name, env, fallback) {
  const i = process.argv.indexOf(`--${name}`);
  return i > 0 ? process.argv[i + 1] : process.env[env] ?? fallback;
}
const port = Number(setting('port', 'ONLINESIM_PORT', 2053));
const token = setting('token', 'ONLINESIM_TOKEN');
if (!token) {
  console.error('Нужен токен: --token <key> или ONLINESIM_TOKEN');
  process.exit(1);
}
const initial = Number(setting('balance', 'ONLINESIM_BALANCE', 0));
const balance = { income: initial, sum: initial }; // рубли

const numbers = new Map(); // number -> { number, port_id, country_id, operator, rent }
const messages = [];

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function readJson(req) {
  return new Promise((resolve, reject) => {
    let text = '';
    req.on('data', (chunk) => (text += chunk));
    req.on('end', () => {
      try { resolve(text ? JSON.parse(text) : {}); } catch (e) { reject(e); }
    });
  });
}

async function handle(req, res) {
  const path = new URL(req.url, 'http://localhost').pathname;
  const route = `${req.method} ${path}`;

  if (path.startsWith('/api/') && req.headers.apikey !== `Bearer ${token}`)
    return send(res, 401, { error: 'unauthorized' });

  if (route === 'GET /api/auth/me')
    return send(res, 200, { id: 1, name: 'reseller', balance, group: 1 });

  if (route === 'POST /api/resellers/clearAllNumber') {
    numbers.clear();
    console.log('clearAllNumber');
    return send(res, 200, { success: true });
  }

  if (route === 'GET /control/state')
    return send(res, 200, { numbers: [...numbers.values()], messages, balance });

  if (route === 'POST /control/update_number') {
    const b = await readJson(req);
    const data = { number: String(b.number), service: b.service, order_id: Number(b.order_id) };
    nsp.emit('update_number', data);
    return send(res, 200, { clients: nsp.sockets.size, sent: data });
  }

  if (route === 'POST /control/bought_service') {
    const b = await readJson(req);
    const data = { number: String(b.number), service: b.service, sum: Number(b.sum), income: Number(b.income) };
    balance.income += data.income;
    balance.sum += data.income;
    nsp.emit('bought_service', data);
    return send(res, 200, { clients: nsp.sockets.size, sent: data, balance });
  }

  send(res, 404, { error: 'not found' });
}

const server = http.createServer((req, res) =>
  handle(req, res).catch((e) => send(res, 400, { error: e.message })));
const nsp = new Server(server).of('/numbers');

nsp.use((socket, next) =>
  socket.handshake.query.token === token ? next() : next(new Error('invalid token')));

nsp.on('connection', (socket) => {
  const { version, client_version } = socket.handshake.query;
  console.log(`подключен ${socket.id} (${client_version}, ${version})`);
  socket.emit('get_numbers');

  socket.on('add_number', (n) => {
    numbers.set(String(n.number), n);
    console.log(`add_number ${n.number}`);
  });

  socket.on('remove_number', (number) => {
    numbers.delete(String(number));
    console.log(`remove_number ${number}`);
  });

  socket.on('add_message', (m) => {
    const known = numbers.has(String(m.number));
    if (known) messages.push({ ...m, received_at: new Date().toISOString() });
    console.log(`add_message ${m.number} от ${m.sender}: ${known ? 'принято' : 'номер не выставлен'}`);
    socket.emit(`add_message_${m.number}${m.sender}`,
      known ? { success: true, id: messages.length } : { success: false, error: 'unknown number' });
  });

  socket.on('disconnect', (reason) => console.log(`отключен ${socket.id}: ${reason}`));
});

server.listen(port, '127.0.0.1', () => console.log(`OnlineSIM stand-in на http://127.0.0.1:${port}/`));

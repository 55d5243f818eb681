// Stand-in for the shop print server (which can't be had here): a Socket.IO server on
// 127.0.0.1 that answers the client's shop registration and nothing else.
// Usage: node server.js [--port N] SHOP...   (port also from PORT, default 3000)
const http = require('http');
const { Server } = require('socket.io');

const args = process.argv.slice(2);
const at = args.indexOf('--port');
const port = Number(at >= 0 ? args.splice(at, 2)[1] : process.env.PORT || 3000);
const shops = new Set(args);

const server = http.createServer();
new Server(server).on('connection', (socket) => {
  socket.on('register', (shopCode, mac, ack) => {
    const status = shops.has(shopCode) ? 200 : 404;
    console.log(`register shop=${shopCode} mac=${mac} status=${status}`);
    if (typeof ack === 'function') ack({ status });
  });
});
server.listen(port, '127.0.0.1', () => console.log(`print server stand-in on 127.0.0.1:${port}, shops: ${[...shops].join(' ')}`));

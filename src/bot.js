// Donut Seller - the local service that the launcher (src/Program.cs) starts.
// It serves the UI on 127.0.0.1:8790, answers the launcher's ping, and ends on its quit request.
// The launcher passes --no-open: it opens the window itself.
const http = require('http');
const PORT = 8790;

const page = '<!DOCTYPE html>\n<html><head><meta charset="utf-8"><title>Donut Seller</title></head>' +
  '<body><h1>Donut Seller</h1></body></html>\n';

const server = http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(page);
  } else if (req.method === 'GET' && req.url === '/api/ping') {
    res.end('ok');
  } else if (req.method === 'POST' && req.url === '/api/quit') {
    // Answer first, then end.
    res.end('bye', () => process.exit(0));
  } else {
    res.writeHead(404);
    res.end();
  }
});

server.listen(PORT, '127.0.0.1', () => console.log('Donut Seller listening on http://127.0.0.1:' + PORT + '/'));

// Stand-in for the old version ANYDROP: holds the port of CHAPCHAP_PORT and answers /api/info,
// so that the launcher's takeover of the port can be tried.
require('http').createServer((req, res) => {
  res.setHeader('Content-Type', 'application/json');
  res.end(req.url === '/api/info' ? '{"app":"anydrop"}' : '{}');
}).listen(Number(process.env.CHAPCHAP_PORT || 8787));

// Stand-in for ChapChap's Node server, which is not in this repository: only what the tray
// launcher uses of it (the @dir, @ready and @notify lines, /api/info, exit code 2 on a taken port).
'use strict';
const fs = require('fs');
const http = require('http');
const os = require('os');
const path = require('path');

const port = Number(process.env.CHAPCHAP_PORT || 8787);
const dir = process.env.CHAPCHAP_DIR || path.join(os.homedir(), 'Downloads', 'ChapChap');
console.log('@dir ' + dir);

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  if (req.method === 'GET' && url.pathname === '/api/info') {
    res.setHeader('Content-Type', 'application/json');
    res.end(JSON.stringify({ app: 'chapchap' }));
  } else if (req.method === 'GET' && url.pathname === '/') {
    res.setHeader('Content-Type', 'text/html; charset=utf-8');
    res.end('<!doctype html><meta charset="utf-8"><title>ChapChap</title><h1>ChapChap</h1>' +
      '<p>Envoie un fichier : POST /api/upload?name=&lt;fichier&gt;</p>');
  } else if (req.method === 'POST' && url.pathname === '/api/upload') {
    const name = path.basename(url.searchParams.get('name') || '');
    if (!name) {
      console.error('Envoi refusé : nom de fichier manquant');
      res.statusCode = 400;
      res.end();
      return;
    }
    fs.mkdirSync(dir, { recursive: true });
    req.pipe(fs.createWriteStream(path.join(dir, name))).on('finish', () => {
      console.log('@notify Fichier reçu : ' + name);
      res.end();
    });
  } else {
    res.statusCode = 404;
    res.end();
  }
});

server.on('error', (err) => {
  console.error(err.message);
  process.exit(err.code === 'EADDRINUSE' ? 2 : 1);
});
server.listen(port, () => console.log('@ready http://localhost:' + port));

// The tray keeps this pipe open: when it dies, its server ends with it.
if (process.env.CHAPCHAP_TRAY === '1') process.stdin.on('end', () => process.exit(0)).resume();

// Stand-in for the portal https://seltebex.example and its sign-in, for trying the client off Windows:
// `node server.js PORT` serves small pages on 127.0.0.1; /client signs in whoever opens it.
const http = require('http');
const crypto = require('crypto');
const pages = ['/client', '/member', '/workshop', '/gp/mobile', '/chat/mini'];

http.createServer((request, response) => {
    const path = new URL(request.url, 'http://127.0.0.1').pathname;
    if (!pages.includes(path)) {
        response.writeHead(404, { 'Content-Type': 'text/plain' });
        return response.end('not found');
    }
    const headers = { 'Content-Type': 'text/html; charset=utf-8' };
    if (path === '/client') headers['Set-Cookie'] = 'portal_account=' + crypto.randomBytes(16).toString('hex') + '; Path=/; HttpOnly';
    response.writeHead(200, headers);
    response.end(`<!doctype html><html lang="ko"><title>SelteBex ${path}</title><h1>SelteBex ${path}</h1></html>`);
}).listen(Number(process.argv[2]) || 8480, '127.0.0.1');

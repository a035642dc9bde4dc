// Stand-in for the OO Books server (the real one is not in this repository): only the routes
// that OOBooks.exe and Setup.exe call. Started as `node server.mjs PORT` in the program folder.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const root = path.dirname(fileURLToPath(import.meta.url));
const port = Number(process.argv[2]) || 8801;
const clients = new Map();		// client id -> { ip, ua, res } while its event stream is open
let detached = false;

// The shell that started us may be gone; a closed pipe must not end the server.
process.stdout.on('error', () => {});
process.stderr.on('error', () => {});

function send(res, status, body, type = 'application/json') {
	res.writeHead(status, { 'content-type': type });
	res.end(typeof body === 'string' || Buffer.isBuffer(body) ? body : JSON.stringify(body));
}

function stop(res) {
	for (const c of clients.values()) c.res.end();
	res.writeHead(200, { 'content-type': 'application/json' });
	res.end(JSON.stringify({ result: { stopped: true } }), () => process.exit(0));
}

function shutdown(req, res, body) {
	const key = process.env.OOBOOKS_SHELL_KEY;
	if (!key || req.headers['x-oo-shell-key'] !== key) return send(res, 403, { error: 'wrong shell key' });
	let q;
	try { q = JSON.parse(body || '{}'); } catch { return send(res, 400, { error: 'not JSON' }); }
	if (q.detach) { detached = true; return send(res, 200, { result: { detached: true } }); }
	if (q.ifIdle) {
		const mine = new Set(q.mine || []);
		const others = [...clients].filter(([id]) => !mine.has(id)).map(([, c]) => ({ ip: c.ip, ua: c.ua }));
		if (others.length) return send(res, 200, { result: { stopped: false, others } });
	}
	stop(res);
}

const server = http.createServer((req, res) => {
	const url = new URL(req.url, 'http://127.0.0.1');
	if (req.method === 'GET' && url.pathname === '/api/core/instance')
		return send(res, 200, { app: 'OO Books', root, pid: process.pid });
	if (req.method === 'GET' && url.pathname === '/')
		return send(res, 200, fs.readFileSync(path.join(root, 'app.html')), 'text/html; charset=utf-8');
	if (req.method === 'GET' && url.pathname === '/api/core/events') {
		const id = url.searchParams.get('client') || '';
		res.writeHead(200, { 'content-type': 'text/event-stream', 'cache-control': 'no-cache' });
		res.write(': connected\n\n');
		clients.set(id, { ip: req.socket.remoteAddress, ua: req.headers['user-agent'] || '', res });
		req.on('close', () => clients.delete(id));
		return;
	}
	if (req.method === 'POST' && url.pathname === '/api/core/shutdown') {
		let body = '';
		req.on('data', (d) => { body += d; });
		req.on('end', () => shutdown(req, res, body));
		return;
	}
	send(res, 404, { error: 'not found' });
});

// Exit code 3 tells the shell that the port was taken.
server.on('error', (e) => { console.error(e.message); process.exit(e.code === 'EADDRINUSE' ? 3 : 1); });
server.listen(port, '127.0.0.1', () => {
	console.log('OO Books server listening on http://127.0.0.1:' + port + '/ (' + root + ')');
	if (process.env.OOBOOKS_SHELL === '1') {
		// Started by the shell: its end closes our standard input.
		process.stdin.on('end', () => { if (!detached) process.exit(0); });
		process.stdin.resume();
	}
});

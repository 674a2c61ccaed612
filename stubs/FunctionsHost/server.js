#!/usr/bin/env node
// Stand-in for the maker's web functions (a licence server, the update checker and the support upload),
// which these machines can't reach. Render Boss calls it instead when its setting useLocalHost is on:
// http://localhost:7071/api/<Function>. It serves:
//   POST /api/LicenseAction      always refuses: allowed false, with the reason
//   POST /api/UpdateChecker      an UpdateResult built from the version file: allowed when that version is
//                                newer than the caller's, with a download url that it serves too
//   GET  /download/<name>        the installer the version file names (or a small stand-in one)
//   POST /api/SupportUpload?blob=<blob>&name=<file>   stores the body as <storage>/<blob>/<file>
// Usage: node server.js --versions <version file> --storage <folder> [--port 7071]
// The version file is JSON: {"version": "1.2.1.0", "changelog": "...", "installer": "<path>"}.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');

const option = (name, fallback) => {
	const i = process.argv.indexOf('--' + name);
	return i > 0 ? process.argv[i + 1] : fallback;
};
const versionsFile = option('versions');
const storage = option('storage', path.join(process.cwd(), 'support uploads'));
const port = parseInt(option('port', '7071'), 10);

// "1.2.0.85x" is older than "1.2.1.0": each part compares by its number.
const newer = (a, b) => {
	const pa = String(a).split('.').map(p => parseInt(p, 10) || 0), pb = String(b).split('.').map(p => parseInt(p, 10) || 0);
	for (let i = 0; i < Math.max(pa.length, pb.length); i++) {
		if ((pa[i] || 0) !== (pb[i] || 0)) return (pa[i] || 0) > (pb[i] || 0);
	}
	return false;
};

const readBody = req => new Promise(resolve => {
	const chunks = [];
	req.on('data', c => chunks.push(c));
	req.on('end', () => resolve(Buffer.concat(chunks)));
});

const json = (res, status, body) => {
	res.writeHead(status, { 'Content-Type': 'application/json' });
	res.end(JSON.stringify(body));
};

http.createServer(async (req, res) => {
	const url = new URL(req.url, `http://127.0.0.1:${port}`);
	const body = await readBody(req);
	console.log(`${new Date().toISOString()} ${req.method} ${url.pathname} (${body.length} bytes)`);
	try {
		if (url.pathname === '/api/LicenseAction') {
			return json(res, 200, { allowed: false, deactivated: false, reason: 'The licence server stand-in refuses every licence.',
				consoleLog: '', machinesConnected: 0, networkAssigned: -1, timestamp: new Date().toISOString() });
		}
		if (url.pathname === '/api/UpdateChecker') {
			const request = JSON.parse(body.toString() || '{}');
			const offered = JSON.parse(fs.readFileSync(versionsFile, 'utf8'));
			const allowed = newer(offered.version, request.currentVersion);
			return json(res, 200, {
				allowed,
				reason: allowed ? '' : `Version ${request.currentVersion} is the latest.`,
				version: { version: offered.version, changelog: offered.changelog || '', tracks: [request.track || 'stable'], percentageAllowed: 100,
					urls: [{ name: 'download', url: `http://127.0.0.1:${port}/download/renderboss-${offered.version}.dmg` }] },
			});
		}
		if (url.pathname.startsWith('/download/')) {
			const offered = JSON.parse(fs.readFileSync(versionsFile, 'utf8'));
			res.writeHead(200, { 'Content-Type': 'application/octet-stream' });
			return res.end(offered.installer ? fs.readFileSync(offered.installer) : `Render Boss ${offered.version} installer (stand-in)\n`);
		}
		if (url.pathname === '/api/SupportUpload') {
			const blob = path.basename(url.searchParams.get('blob') || ''), name = path.basename(url.searchParams.get('name') || '');
			if (!blob || !name) return json(res, 400, { stored: false, reason: 'blob and name are needed' });
			fs.mkdirSync(path.join(storage, blob), { recursive: true });
			fs.writeFileSync(path.join(storage, blob, name), body);
			return json(res, 200, { stored: true });
		}
		json(res, 404, { reason: 'No function ' + url.pathname });
	} catch (e) {
		json(res, 500, { reason: e.message });
	}
}).listen(port, '127.0.0.1', () => console.log(`Functions host stand-in on http://127.0.0.1:${port}/api/`));

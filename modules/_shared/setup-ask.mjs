// Setup's rules for company-files folders and the record of where they are kept (location.json).
// Called by SetupRules.Ask as `node setup-ask.mjs <base64 of the question's JSON>`; prints the
// answer's JSON as its last line. A company-files folder holds books/ (the company books) and
// data/ (the company list and the folder's own key, data/key).
import fs from 'node:fs';
import path from 'node:path';

const isDir = (p) => { try { return fs.statSync(p).isDirectory(); } catch { return false; } };
const isFile = (p) => { try { return fs.statSync(p).isFile(); } catch { return false; } };

function folder(dir) {
	const markers = ['books', 'data'].filter((m) => isDir(path.join(dir, m)));
	const problems = [];
	if (!isDir(dir)) problems.push(dir + ' does not exist.');
	else {
		if (!markers.includes('books')) problems.push(dir + ' has no books folder (the company books).');
		if (!markers.includes('data')) problems.push(dir + ' has no data folder (the company list and key).');
	}
	return { markers, problems, ownKey: isFile(path.join(dir, 'data', 'key')) };
}

function pointer(file) {
	if (!isFile(file)) return { pointer: null, problem: null };
	let p;
	try { p = JSON.parse(fs.readFileSync(file, 'utf8').replace(/^\uFEFF/, '')); }
	catch { return { pointer: null, problem: 'The file is not valid JSON.' }; }
	if (!p || typeof p.home !== 'string' || !path.isAbsolute(p.home))
		return { pointer: null, problem: 'It does not name the full path of a folder ("home").' };
	if (p.mode !== 'chosen' && p.mode !== 'existing')
		return { pointer: null, problem: 'Its mode is neither "chosen" nor "existing".' };
	return { pointer: { home: p.home, mode: p.mode }, problem: null };
}

const ops = {
	folder: (q) => folder(q.dir),
	pointer: (q) => pointer(q.file),
	adopted: (q) => ({ adopted: q.mode === 'existing' && folder(q.home).problems.length === 0 }),
};

let answer, code = 0;
try {
	const q = JSON.parse(Buffer.from(process.argv[2] || '', 'base64').toString('utf8'));
	const op = ops[q.op];
	if (!op) throw new Error('unknown question ' + JSON.stringify(q.op));
	answer = op(q);
} catch (e) {
	answer = { error: e.message };
	code = 1;
}
console.log(JSON.stringify(answer));
process.exit(code);

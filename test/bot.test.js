// The service job: started from the build output as the launcher starts it.
const { test } = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const fs = require('node:fs');
const path = require('node:path');

const out = path.join(__dirname, '..', 'bin', 'Release', 'net48');
const url = 'http://127.0.0.1:8790/';

test('serves the page titled as the launcher expects, answers ping, ends on quit', async () => {
  const bot = spawn('node', ['src/bot.js', '--no-open'], { cwd: out });
  const exited = new Promise(r => bot.once('exit', r));
  await new Promise(r => bot.stdout.once('data', r));
  const title = /MainWindowTitle == "([^"]+)"/.exec(fs.readFileSync(path.join(__dirname, '..', 'src', 'Program.cs'), 'utf8'))[1];
  assert.match(await (await fetch(url)).text(), new RegExp('<title>' + title + '</title>'));
  assert.ok((await fetch(url + 'api/ping')).ok);
  assert.ok((await fetch(url + 'api/quit', { method: 'POST' })).ok);
  assert.equal(await exited, 0);
});

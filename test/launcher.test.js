// The launcher's jobs, run as a user runs it: the built exe under Mono, with a test browser that
// only records its arguments. Message boxes are answered with xdotool.
const { test } = require('node:test');
const assert = require('node:assert');
const { spawn, execFile } = require('node:child_process');
const fs = require('node:fs');
const http = require('node:http');
const os = require('node:os');
const path = require('node:path');
const { promisify } = require('node:util');

const out = path.join(__dirname, '..', 'bin', 'Release', 'net48');
const url = 'http://127.0.0.1:8790/';
const sleep = ms => new Promise(r => setTimeout(r, ms));
const up = () => fetch(url + 'api/ping').then(r => r.ok, () => false);
const log = () => fs.readFileSync(path.join(out, 'bot-output.log'), 'utf8');
const pressOk = () => promisify(execFile)('xdotool',
  ['search', '--sync', '--name', '^Donut Seller$', 'key', '--window', '%1', 'Return'], { timeout: 30000 });

function launch(exe = path.join(out, 'Launcher.exe')) {
  const data = fs.mkdtempSync(path.join(os.tmpdir(), 'launcher-'));
  const chrome = path.join(data, 'Google', 'Chrome', 'Application', 'chrome.exe');
  fs.mkdirSync(path.dirname(chrome), { recursive: true });
  fs.writeFileSync(chrome, '#!/bin/sh\necho "$@" >> "$0.args"\n', { mode: 0o755 });
  const p = spawn('mono', [exe], { env: { ...process.env, MONO_IOMAP: 'all', XDG_DATA_HOME: data }, stdio: 'ignore' });
  p.exited = new Promise(r => p.once('exit', r));
  p.browserArgs = () => fs.existsSync(chrome + '.args') ? fs.readFileSync(chrome + '.args', 'utf8') : '';
  p.profile = path.join(data, 'DonutSellerBot', 'window');
  return p;
}

async function until(check) {
  for (let i = 0; !(await check()); i++) {
    assert.ok(i < 80, 'timed out');
    await sleep(250);
  }
}

test('starts the service, opens the app window, then stops the service', async () => {
  const launcher = launch();
  await until(up);
  assert.match(log(), /listening/);
  await until(launcher.browserArgs);
  assert.ok(launcher.browserArgs().includes('--app=' + url + ' --user-data-dir=' + launcher.profile + ' '));
  assert.equal(await launcher.exited, 0);
  assert.equal(await up(), false);
});

test('reuses a running service and only asks it to quit', async () => {
  const bot = spawn('node', ['src/bot.js', '--no-open'], { cwd: out });
  const botExited = new Promise(r => bot.once('exit', r));
  await until(up);
  const launcher = launch();
  await pressOk();
  await until(launcher.browserArgs);
  assert.equal(await launcher.exited, 0);
  assert.equal(await botExited, 0);
});

test('without node beside the exe, says so and starts nothing', async () => {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'alone-'));
  fs.copyFileSync(path.join(out, 'Launcher.exe'), path.join(dir, 'Launcher.exe'));
  const launcher = launch(path.join(dir, 'Launcher.exe'));
  await pressOk();
  await launcher.exited;
  assert.equal(await up(), false);
  assert.equal(launcher.browserArgs(), '');
});

test('when the service ends before it answers, points to its log', async () => {
  const taken = http.createServer((q, s) => { s.writeHead(500); s.end(); });
  await new Promise(r => taken.listen(8790, '127.0.0.1', r));
  const launcher = launch();
  await pressOk();
  await launcher.exited;
  taken.close();
  assert.match(log(), /EADDRINUSE/);
  assert.equal(launcher.browserArgs(), '');
});

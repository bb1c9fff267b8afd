// STAND-IN for the play worker (Tools/worker.js), for trying and testing the launcher on this
// machine. It speaks PlayerHost's line protocol and starts no game of its own: it asks the
// launcher to check the attempt folder and to start the native game, then waits for its exit.
'use strict';
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const readline = require('readline');

const say = value => process.stdout.write(JSON.stringify(value) + '\n');
const waiting = new Map();  // host-request id -> reply handler
let nextId = 1;
function ask(kind, fields, then) {
  const id = nextId++;
  waiting.set(id, then);
  say(Object.assign({ event: 'host-request', id, kind }, fields));
}

function start(message) {
  const attempt = path.join(message.build.attemptsDirectory, crypto.randomUUID());
  fs.mkdirSync(attempt, { recursive: true });
  ask('verify-directory', { directory: attempt }, reply => {
    if (!reply.ok || !reply.value || !reply.value.success) return say({ event: 'failed', code: reply.code || 'PC062_RUNTIME_DIRECTORY' });
    // The control file ties the game to this launcher: a tag and the launcher's pid at offset 16.
    const control = Buffer.alloc(128);
    control.write('OVS5CTL1', 0, 'ascii');
    control.writeUInt32LE(message.launcherPid >>> 0, 16);
    const controlPath = path.join(attempt, 'control.bin');
    fs.writeFileSync(controlPath, control);
    ask('native-start', { fresh: true, attempt, controlPath, selection: { nativeProfileId: message.identity.nativeProfileId } }, started => {
      if (!started.ok) return say({ event: 'failed', code: started.code || 'PC062_HOST_REFUSED' });
      say({ event: 'native-started', fresh: true });
    });
  });
}

say({ event: 'worker-ready' });
readline.createInterface({ input: process.stdin }).on('line', line => {
  let message;
  try { message = JSON.parse(line); } catch (e) { return; }
  if (message.type === 'start') start(message);
  else if (message.type === 'host-reply' && waiting.has(message.id)) { const then = waiting.get(message.id); waiting.delete(message.id); then(message); }
  else if (message.type === 'native-exit') say({ event: 'session-finished' });
}).on('close', () => process.exit(0));
